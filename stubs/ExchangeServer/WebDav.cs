// Part of the Exchange stand-in (see Program.cs): WebDAV at /exchange/<alias or user>/...
using System;
using System.Net;

namespace ExchangeServer
{
    public class WebDav
    {
        private readonly Mailbox box;
        private readonly string user;

        public WebDav(Mailbox box, string user)
        {
            this.box = box;
            this.user = user;
        }

        public void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            Program.Reply(response, 501, "text/plain", "Not Implemented");
        }
    }
}
