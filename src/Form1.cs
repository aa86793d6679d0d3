namespace SiruChaCreate
{
    class Form1
    {
        /// <summary>
        /// The face part names in drawing order, one clothing layer among them.
        /// </summary>
        public static readonly string[] partsnamesData = { "後髪", "輪郭", "服装", "目", "眉", "口", "前髪" };
    }
}
