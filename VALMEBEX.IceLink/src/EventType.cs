using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies an event which occurs when executing a STUN/TURN request.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Indicates the point just before binding a STUN request to the network.
        /// </summary>
        BeforeBinding = 1,

        /// <summary>
        /// Indicates the point just before binding a TURN Allocate request to the network.
        /// </summary>
        BeforeAllocate = 2,

        /// <summary>
        /// Indicates the point just before binding a TURN Refresh request to the network.
        /// </summary>
        BeforeRefresh = 3,

        /// <summary>
        /// Indicates the point just before binding a TURN CreatePermission request to the network.
        /// </summary>
        BeforeCreatePermission = 4,

        /// <summary>
        /// Indicates the point just before sending data using a TURN Send indication.
        /// </summary>
        BeforeSend = 5,

        /// <summary>
        /// Indicates the point just before receiving data from a TURN Data indication.
        /// </summary>
        BeforeReceive = 6,

        /// <summary>
        /// Indicates the point just before binding a TURN Connect request to the network.
        /// </summary>
        BeforeConnect = 7,

        /// <summary>
        /// Indicates the point just before binding a TURN ConnectionBind request to the network.
        /// </summary>
        BeforeConnectionBind = 8,

        /// <summary>
        /// Indicates the point just before binding a TURN ChannelBind request to the network.
        /// </summary>
        BeforeChannelBind = 9,

        /// <summary>
        /// Indicates the point just after binding a STUN request to the network.
        /// </summary>
        AfterBinding = 11,

        /// <summary>
        /// Indicates the point just after binding a TURN Allocate request to the network.
        /// </summary>
        AfterAllocate = 12,

        /// <summary>
        /// Indicates the point just after binding a TURN Refresh request to the network.
        /// </summary>
        AfterRefresh = 13,

        /// <summary>
        /// Indicates the point just after binding a TURN CreatePermission request to the network.
        /// </summary>
        AfterCreatePermission = 14,

        /// <summary>
        /// Indicates the point just after sending data using a TURN Send indication.
        /// </summary>
        AfterSend = 15,

        /// <summary>
        /// Indicates the point just after receiving data from a TURN Data indication.
        /// </summary>
        AfterReceive = 16,

        /// <summary>
        /// Indicates the point just after binding a TURN Connect request to the network.
        /// </summary>
        AfterConnect = 17,

        /// <summary>
        /// Indicates the point just after binding a TURN ConnectionBind request to the network.
        /// </summary>
        AfterConnectionBind = 18,

        /// <summary>
        /// Indicates the point just after binding a TURN ChannelBind request to the network.
        /// </summary>
        AfterChannelBind = 19
    }
}
