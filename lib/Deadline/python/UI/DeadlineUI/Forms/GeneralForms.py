# The programs' shared Tkinter forms: the message boxes, and the window, tables and status view that each
# program's main window (MainWindow*.dpy) builds on.
import gc
import tkinter
from tkinter import ttk

RefreshMilliseconds = 3000


def runWindow(name, title, build, running, close):
    """Runs a window that build(root) fills and that the function it gives refreshes, at once and every few seconds,
    until running() is false or the user closes the window (close() is then called). Other Tk programs on the
    display reach the window by its name ("send")."""
    showWindow(name, title, build, running, close)
    # Frees the window's Tcl interpreter on this thread: Tcl ends the process when another thread frees it.
    gc.collect()


def showWindow(name, title, build, running, close):
    root = tkinter.Tk(className=name)
    root.title(title)
    refresh = build(root)

    def tick():
        if not running():
            root.destroy()
            return
        refresh()
        root.after(RefreshMilliseconds, tick)

    def closed():
        close()
        root.destroy()

    root.protocol("WM_DELETE_WINDOW", closed)
    tick()
    root.mainloop()


def showMessageTimer(title, text, seconds):
    """Shows the text until OK is pressed, or for the seconds when they are above 0."""
    def build(root):
        tkinter.Label(root, name="text", text=text, justify="left", wraplength=500).pack(padx=20, pady=10)
        tkinter.Button(root, text="OK", width=10, command=root.destroy).pack(pady=10)
        if seconds > 0:
            root.after(int(seconds * 1000), root.destroy)
        return lambda: None

    runWindow("deadlinemessage", title, build, lambda: True, lambda: None)


def showMessageCritical(title, text):
    showMessageTimer(title, text, 0)


def newTable(parent, name, columns):
    """A list with the named columns."""
    table = ttk.Treeview(parent, name=name, columns=columns, show="headings", height=6)
    for column in columns:
        table.heading(column, text=column)
        table.column(column, width=110)
    table.pack(fill="both", expand=True, padx=5)
    return table


def fillTable(table, rows):
    """Shows the rows, each an (id, values) pair, keeping the selection of those that stay."""
    ids = [str(id) for id, values in rows]
    table.delete(*[item for item in table.get_children() if item not in ids])
    for index, (id, values) in enumerate(rows):
        values = [str(value) for value in values]
        if table.exists(ids[index]):
            table.item(ids[index], values=values)
            table.move(ids[index], "", index)
        else:
            table.insert("", index, iid=ids[index], values=values)


def showStatusWindow(name, title, rows, log, running, close):
    """A program's window: the (label, value) pairs that rows() gives and the recent lines of its log."""
    def build(root):
        status = tkinter.Label(root, name="status", justify="left", anchor="w", font="TkFixedFont")
        status.pack(fill="x", padx=5, pady=5)
        lines = tkinter.Text(root, name="log", height=15, width=100)
        lines.pack(fill="both", expand=True, padx=5, pady=5)

        def refresh():
            status.configure(text="\n".join("%-8s %s" % (label + ":", value) for label, value in rows()))
            lines.delete("1.0", "end")
            lines.insert("end", "\n".join(log.GetLogText().splitlines()[-15:]))
        return refresh

    runWindow(name, title, build, running, close)
