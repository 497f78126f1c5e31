/*
 * Turns web panel kick and ban requests into RCON commands. A player is looked up by the GUID Id
 * set in PlayerGuid, and the command uses that player's session number.
 */
using System.Linq;
using ModuleShared;

namespace Arma3Module
{
    class WebMethods : WebMethodsBase
    {
        private readonly Arma3App app;

        public WebMethods(Arma3App app)
        {
            this.app = app;
        }

        [JSONMethod]
        [UserAction("Kick player")]
        public void KickUserById(string Id)
        {
            // No command is sent if no player has this Id; WriteLine also drops it while RCON is
            // down.
            var user = app.Users.Where(u => u.Id == Id).FirstOrDefault();
            if (user != null)
            {
                app.WriteLine($"kick {user.SessionID}");
            }
        }

        [JSONMethod]
        [UserAction("Ban player")]
        public void BanUserById(string Id)
        {
            var user = app.Users.Where(u => u.Id == Id).FirstOrDefault();
            if (user != null)
            {
                app.WriteLine($"ban {user.SessionID}");
            }
        }
    }
}
