/*
 * Models a logged-in session. CreateSession finds the account in the PowerExt database by login,
 * ignoring case, and checks the password. On success it returns an AuthUser holding the account
 * row, a new token pair, and the server's storage and data layer as they were at that moment.
 * Refresh reloads the account row, and RefreshTokens renews the access side of the token pair.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Newtonsoft.Json.Linq;
using PowerExt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace PowerHttpServer.Models
{
    public class FullTokenResp
    {
        public const int access_period = 7200;
        public Guid Access_token { get; set; }
        public Guid Refresh_token { get; set; }
        public DateTime expire_refresh { get; set; }
        public DateTime expire_access { get; set; }
        /// <summary>
        /// The refresh expiry is midnight at the start of the day after the access expiry date. At
        /// 23:00 the access token runs to 01:00 the next day, so the refresh token runs to 00:00 of
        /// the day after that.
        /// </summary>
        public static FullTokenResp NewToken()
        {
            FullTokenResp tmp = new FullTokenResp()
            {
                Access_token = Guid.NewGuid(),
                Refresh_token = Guid.NewGuid(),
                expire_access = DateTime.Now.AddSeconds(access_period)
            };
            tmp.expire_refresh = tmp.expire_access.Date.AddDays(1);
            return tmp;
        }
        /// <summary>
        /// Replaces only the access token and recomputes both expiries the same way NewToken does,
        /// keeping the existing Refresh_token.
        /// </summary>
        public void RefreshTokens()
        {
            Access_token = Guid.NewGuid();
            expire_access = DateTime.Now.AddSeconds(access_period);
            expire_refresh = expire_access.Date.AddDays(1);
        }
    }
    public class AuthUser
    {
        public user_accounts User { get; set; }
        public FullTokenResp Tokens { get; set; }
        public string RemoteIp { get; set; }
        public List<int> Devices { get; set; }
        public List<int> Utils { get; set; }
        /// <summary> Время записи значений v2: текущее, а сдвинутое вперед (по 1 с на значение) - пока не наступило </summary>
        public DateTime CurDateTime { get { return _curDateTime > DateTime.Now ? _curDateTime : DateTime.Now; } set { _curDateTime = value; } }
        /// <summary>
        /// Backing value for CurDateTime; once the clock passes it, the getter returns DateTime.Now
        /// instead.
        /// </summary>
        private DateTime _curDateTime;
        /// <summary>
        /// Returns null if the database is unreachable, no login matches, or the password check
        /// fails. The check is skipped only when both the stored and the supplied password are
        /// empty, with null counting as empty. Otherwise the Base64-decoded stored value must equal
        /// the MD5 hash of the ASCII password.
        /// </summary>
        public static AuthUser CreateSession(LoginViewModel login)
        {
            AuthUser user = new AuthUser();
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                if(!db.IsConnected)
                    return null;
                var u = db.QueryInTransaction<user_accounts>().FirstOrDefault((_u) => _u.Login.ToUpper() == login.Username.ToUpper());
                if (u == null)
                    return null;
                if (!String.IsNullOrEmpty(u.Password) || !String.IsNullOrEmpty(login.Password))
                    if((!String.IsNullOrEmpty(u.Password) || !String.IsNullOrEmpty(login.Password))
                        && Convert.FromBase64String(u.Password ?? "").SequenceEqual(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(login.Password ?? ""))) == false)
                    return null;
                user.User = u;
                user.Tokens = FullTokenResp.NewToken();
                // Storage and data layer come from the server's current static settings and stay
                // fixed for this session.
                user._stg = DravonexPowerHttpServer.Stg;
                user._powerdb = DravonexPowerHttpServer.Powerdb;
                user.Utils = new List<int>();
                if (u.customer != null) {
                }
                return user;
            }
        }

        public void RefreshTokens()
        {
            Tokens.RefreshTokens();
        }

        /// <summary>
        /// Reloads the account by id; if the database is down or the row is gone, the previous User
        /// is kept.
        /// </summary>
        public void Refresh()
        {
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                if (!db.IsConnected)
                    return;
                var u = db.QueryInTransaction<user_accounts>().FirstOrDefault((_u) => _u.id == User.id);
                if (u == null)
                    return;
                User = u;
            }
        }
        DevExpress.Xpo.IDataLayer _powerdb;
        public DevExpress.Xpo.IDataLayer Powerdb { get { return _powerdb; } }
        private StorageNetExt _stg;
        public StorageNetExt Stg { get { return _stg; } }
        public struct DBParams
        {
            public adapter_parameters Hourly, Monthly;
        }
    }
}
