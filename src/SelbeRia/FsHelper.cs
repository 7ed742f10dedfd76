namespace SelbeRia
{
    class FsHelper
    {
        public static string Dir { get; set; }
        public static string DataDir { get; set; }
        public static string LogsDir { get; set; }
    }
}
