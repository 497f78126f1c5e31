/*
 * Exposes two permission-gated JSON actions that find a player by Id in app.Users and write a ban
 * or kick console line naming that player's SessionID. An unknown Id does nothing.
 */
using ModuleShared;
using System.Linq;

namespace SevenDaysModule
{
    public class WebMethods : WebMethodsBase
    {
        public enum InGameActionsPermissions
        {
            BanPlayer,
            KickPlayer
        }

        private readonly SevenDaysApp app;

        public WebMethods(SevenDaysApp app)
        {
            this.app = app;
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.BanPlayer)]
        [UserAction("Ban player")]
        public void BanUserByID(string ID)
        {
            // FirstOrDefault takes the first match, so with duplicate Ids only the earliest user
            // is affected; no match gives null.
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
                return;

            app.WriteLine("ban " + user.SessionID);
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.KickPlayer)]
        [UserAction("Kick player")]
        public void KickUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
                return;

            app.WriteLine("kick " + user.SessionID);
        }
    }
}
