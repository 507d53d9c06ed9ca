/*
 * Unsubscribe event arguments extended with the departing chat user's id, nickname and user
 * object, which code outside this assembly can only read.
 */
using VALMEBEX.WebSync.Subscribers; 

namespace VALMEBEX.WebSync.Chat { 
    public class UserLeaveArgs: ClientUnsubscribeArgs {
        /// <summary>
        /// The constructor does not set these, so each stays null unless code in this assembly
        /// assigns it.
        /// </summary>
        internal string _UserId;
        internal string _UserNickname;
        internal ChatUser _LeftUser;
        
        public UserLeaveArgs(string channel, SubscribedClient unsubscribedClient): base(channel,unsubscribedClient) {

        }

        public string UserId {
            get { return _UserId; }
        }

        public string UserNickname {
            get { return _UserNickname; }
        }

        public ChatUser LeftUser {
            get { return _LeftUser; }
        }
    }
}
