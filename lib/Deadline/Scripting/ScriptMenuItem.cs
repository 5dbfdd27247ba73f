namespace Deadline.Scripting
{
    /// <summary>
    /// The kinds of repository scripts; each kind has its folder scripts/&lt;kind&gt;.
    /// </summary>
    public enum ScriptType
    {
        General,
        Job,
        Task,
        Slave,
        Submission,
        WebService
    }

    /// <summary>
    /// A menu entry that runs a repository script (ScriptFile, relative to the repository); one without a script
    /// is a plain entry, such as a sub-menu.
    /// </summary>
    public class ScriptMenuItem
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public ScriptType Type { get; set; }
        public string ScriptFile { get; set; } = "";
    }
}
