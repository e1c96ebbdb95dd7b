namespace BELVIVEL
{
    public static class PLAMain
    {
        // The licensing API's base address, ending in "/"; the start may set another.
        public static string apiurl = "https://licensing-portal.example/";
        // This machine's public address, sent with each licence request.
        public static string globalIp = "";
    }
}
