/*
 * Holds access and refresh tokens with expiry times that are checked against the local clock.
 */
using System;

namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrLoginResponse
    {
        public string access { get; set; }
        public string refresh { get; set; }
        public DateTime access_expires { get; set; }
        public DateTime refresh_expires { get; set; }

        /// <summary>
        /// These defaults hold unless deserialized values overwrite them: an object built at 10:00
        /// has access expiring at 11:00 and refresh ten days later.
        /// </summary>
        public WebEcrLoginResponse()
        {
            access_expires = DateTime.Now.AddHours(1);
            refresh_expires = DateTime.Now.AddDays(10);
        }
        public bool isAccessExpired()
        {
            return DateTime.Now > access_expires;
        }

        public bool isRefreshExpired()
        {
            return DateTime.Now > refresh_expires;
        }
    }
}
