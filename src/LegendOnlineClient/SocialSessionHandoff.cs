using System.Collections.Generic;

namespace LegendOnlineClient
{
    // Arquivo de transferência entre a ponte de login social e o processo que abre o jogo.
    public class SocialSessionHandoff
    {
        public string AccountName { get; set; }
        public string ServerId { get; set; }
        public string GameHost { get; set; }
        public List<SocialSessionCookie> Cookies { get; set; }
    }

    public class SocialSessionCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }
}
