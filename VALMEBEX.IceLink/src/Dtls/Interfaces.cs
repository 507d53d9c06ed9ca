/*
 * Declares the two DTLS endpoint roles, IClient and IServer, which have the same members: set-only
 * callbacks for decrypted data, keying material and errors; Open, Send, Receive and Close; the
 * negotiated SRTP protection profile; and GetKeyingMaterial.
 */
namespace VALMEBEX.IceLink.Dtls {
    internal interface IClient {
        int SelectedSrtpProtectionProfile { get; }
        /// <summary>
        /// The callbacks can be assigned but not read back.
        /// </summary>
        VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.DataBuffer> OnDataDecrypted { set; }
        VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.DataBuffer> OnKeyingMaterialAvailable { set; }
        VALMEBEX.IceLink.Action1<System.Exception> OnError { set; }
        /// <summary>
        /// Open reports its outcome as an Error value instead of a bool.
        /// </summary>
        VALMEBEX.IceLink.Error Open();
        void Send(VALMEBEX.IceLink.DataBuffer packet);
        void Receive(VALMEBEX.IceLink.DataBuffer packet);
        void Close();
        byte[] GetKeyingMaterial();
    }
    internal interface IServer {
        int SelectedSrtpProtectionProfile { get; }
        VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.DataBuffer> OnDataDecrypted { set; }
        VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.DataBuffer> OnKeyingMaterialAvailable { set; }
        VALMEBEX.IceLink.Action1<System.Exception> OnError { set; }
        VALMEBEX.IceLink.Error Open();
        void Send(VALMEBEX.IceLink.DataBuffer packet);
        void Receive(VALMEBEX.IceLink.DataBuffer packet);
        void Close();
        byte[] GetKeyingMaterial();
    }
}

