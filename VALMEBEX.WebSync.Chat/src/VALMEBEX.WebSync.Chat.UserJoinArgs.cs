/*
 * Subscribe event arguments extended with the joining chat user's id, nickname and user object,
 * which code outside this assembly can only read.
 */
using VALMEBEX.WebSync.Subscribers; 

namespace VALMEBEX.WebSync.Chat { 
    public class UserJoinArgs: ClientSubscribeArgs {
        /// <summary>
        /// The constructor leaves these null, so they stay null until code in this assembly assigns
        /// them.
        /// </summary>
        internal string _UserId;
        internal string _UserNickname;
        internal ChatUser _JoinedUser;
        
        public UserJoinArgs(string channel, SubscribedClient subscribedClient): base(channel,subscribedClient) {

        }

        public string UserId {
            get { return _UserId; }
        }

        public string UserNickname {
            get { return _UserNickname; }
        }

        public ChatUser JoinedUser {
            get { return _JoinedUser; }
        }
    }
}
