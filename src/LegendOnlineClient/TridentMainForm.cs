using System.Runtime.InteropServices;

namespace LegendOnlineClient
{
    // Sessões Trident (Internet Explorer) leem os cookies da WinINet; aqui só a chamada que grava um deles.
    internal static class TridentMainForm
    {
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);
    }
}
