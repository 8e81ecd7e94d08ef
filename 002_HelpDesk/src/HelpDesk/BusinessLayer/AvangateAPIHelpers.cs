/*
 * Wraps a remote subscription service client for help-desk lookups of subscriptions, payment,
 * renewal and sign-on links. Each public method builds a new client and passes it the session ID
 * from SessionID, which reuses a cached ID or calls Login. Login signs the merchant code and a UTC
 * timestamp with HMAC-MD5, keyed by a configured secret. The session ID is shared through
 * HttpRuntime.Cache for nine minutes.
 */
using System;
using System.Text;
using System.Configuration;
using System.Web;
using NorviNix;
using System.Security.Cryptography;
using HelpDesk.AvangateAPI;
using System.Security.Cryptography.X509Certificates;

namespace HelpDesk.BusinessLayer
{
    public static class AvangateAPIHelpers
    {
        /// <summary>
        /// The cached ID is shared by all requests in the application and expires nine minutes
        /// after insertion, so the next read after that logs in again. A null from Login becomes an
        /// exception here.
        /// </summary>
        private static string SessionID
        {
            get
            {
                if (HttpRuntime.Cache["AvangateSessionID"] != null)
                {
                    return HttpRuntime.Cache["AvangateSessionID"].ToString();
                }

                string sessionId = Login();
                if (sessionId != null)
                {
                    // Cache.Add does not replace an entry already stored under this key, so if two
                    // requests race, this call still returns its own new ID.
                    HttpRuntime.Cache.Add("AvangateSessionID", sessionId, null, DateTime.Now.AddMinutes(9), System.Web.Caching.Cache.NoSlidingExpiration,
                              System.Web.Caching.CacheItemPriority.Normal, null); 
                    return sessionId;
                }
                else
                {
                    throw new Exception("Couldn't login to Avangate API");
                }
            }
        }


        private static string Login()
        {
            var merchantCode = ConfigurationManager.AppSettings["AvangateMerchantCode"];
            string secretKey = ConfigurationManager.AppSettings["AvangateSecretKey"];

            // If either setting is missing, the service is never called, and SessionID then
            // throws.
            if (String.IsNullOrEmpty(merchantCode) || String.IsNullOrEmpty(secretKey))
                return null;
            
            string requestDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            // Each field is prefixed by its character length, so code "ABC" gives "3ABC" and the
            // date always adds "19" before its 19 characters.
            string message = merchantCode.Length + merchantCode + requestDate.Length + requestDate;
            string hash = GetHashString(message, secretKey);

            var subClient = new SubscriptionAPIPortTypeClient();

            string sessionID = null;

            try
            {
                // The service receives the hash in lowercase, while ByteToString produces
                // uppercase. Exceptions are reported and swallowed, so a failed call returns null.
                sessionID = subClient.login(merchantCode, requestDate, hash.ToLower());
            }
            catch (Exception ex)
            {
                ExceptionHandler.SendErrorReport(ex);
            }

            return sessionID;
        }

        private static string GetHashString(string message, string key)
        {
            var keyByte = Encoding.UTF8.GetBytes(key);

            HMACMD5 hmacmd5 = new HMACMD5(keyByte);

            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            // The return value is discarded because the Hash property holds the same digest
            // afterwards.
            hmacmd5.ComputeHash(messageBytes);

            return ByteToString(hmacmd5.Hash); 
        }
 
        private static string ByteToString(byte[] buff)
        {
            string sbinary = "";

            // Each byte becomes two uppercase hex digits, so 0x0A becomes "0A" and a 16-byte MD5
            // digest gives 32 characters.
            for (int i = 0; i < buff.Length; i++)
            {
                sbinary += buff[i].ToString("X2"); // hex format
            }

            return (sbinary);
        }

        public static Subscription[] GetSubscriptionsByCustomerEmail(string email)
        {
            var subClient = new SubscriptionAPIPortTypeClient();

            return subClient.searchSubscription(SessionID, "EMAIL", email, false);
        }

        public static Subscription GetSubscriptionInfo(string subscriptionId)
        {
            var subClient = new SubscriptionAPIPortTypeClient();
            return subClient.getSubscription(SessionID, subscriptionId, false);
        }


        public static string GetSingleSignOnLink(string subscriptionId, string accessPage)
        {
            var subClient = new SubscriptionAPIPortTypeClient();
            return subClient.getSingleSignOn(SessionID, subscriptionId, null, 120, accessPage, "");
        }


        public static PaymentInformation GetPaymentInfo(string subscriptionId)
        {
            var subClient = new SubscriptionAPIPortTypeClient();
            return subClient.getPaymentInformation(SessionID, subscriptionId);
        }

        public static string GetManualRenewLink(string subscriptionId)
        {
            var subClient = new SubscriptionAPIPortTypeClient();
            return subClient.getRenewalDetails(SessionID, subscriptionId).ManualRenewalLink;
        }

        public static string GetRenewalPrice(string subscriptionId)
        {
            var subClient = new SubscriptionAPIPortTypeClient();
            var price = subClient.getNextRenewalPrice(SessionID, subscriptionId, null);

            // For a net price of 49.99 and currency "USD", this gives "49.99 USD". The number is
            // formatted with the current culture, so the decimal separator can differ.
            return price.NetPrice.ToString() + " " + price.NetCurrency;
        }
    }
}
