namespace FranticX.Xml
{
    public static class XmlUtils
    {
        /// <summary>
        /// Whether XML may be read and written on several threads at once; programs that keep to one turn it off.
        /// </summary>
        public static bool Multithreading { get; set; } = true;
    }
}
