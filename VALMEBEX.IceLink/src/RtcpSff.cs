using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The SLI feedback message structure.
    /// </summary>
    public class Sli
    {
        /// <summary>
        /// The underlying data buffer.
        /// </summary>
        public DataBuffer DataBuffer
        {
            get;
            private set;
        }

        /// <summary>
        /// Index (13 bits)
        /// </summary>
        public int First
        {
            get
            {
                // Byte 0, bit 0: the top 13 bits of the word.
                return DataBuffer.Read13(0, 0);
            }
            set
            {
                DataBuffer.Write13(value, 0, 0);
            }
        }

        /// <summary>
        /// Number (13 bits)
        /// </summary>
        public int Number
        {
            get
            {
                // Starts at byte 1, bit 5, right after the 13 bits of First.
                return DataBuffer.Read13(1, 5);
            }
            set
            {
                DataBuffer.Write13(value, 1, 5);
            }
        }

        /// <summary>
        /// PictureID of the picture.
        /// </summary>
        public int PictureId
        {
            get
            {
                // The last 6 bits of the word: byte 3, from bit 2.
                return DataBuffer.Read6(3, 2);
            }
            set
            {
                DataBuffer.Write6(value, 3, 2);
            }
        }
        
        /// <summary>
        /// Creates a new instance of the Sli class.
        /// </summary>
        public Sli()
            : this(DataBuffer.Allocate(4))
        {
        }

        /// <summary>
        /// Parses an SLI feedback message.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>        
        public Sli(DataBuffer buffer)
        {
            DataBuffer = buffer;
        }
    }

    /// <summary>
    /// Represents an RTCP SLI message.
    /// </summary>
    public class SliControlFrame : PayloadSpecificControlFrame
    {
        /// <summary>
        /// Returns the registered feedback message type for RTCP Slice Loss Indication (SLI) messages.
        /// </summary>
        public static int RegisteredFedbackMessageType
        {
            get
            {
                // FMT 2 marks slice loss indication among payload-specific feedback.
                return 2;
            }
        }

        private Sli[] _SliceLossIndications;

        /// <summary>
        /// The number of identified slice loss indications.
        /// </summary>
        public int SliceLossIndicationsCount
        {
            get
            {
                // Each entry is 4 bytes, so any trailing bytes that do not fill a whole entry are
                // not counted.
                return Payload.Length / 4;
            }
        }

        /// <summary>
        /// The array of identified slice loss indications.
        /// </summary>
        public Sli[] SliceLossIndications
        {
            get
            {
                return _SliceLossIndications;
            }
        }
        
        /// <summary>
        /// Constructs an RTCP SLI control frame from scratch.
        /// </summary>
        public SliControlFrame()
            : base(RegisteredFedbackMessageType)
        {
        }
                
        /// <summary>
        /// Parses an RTCP SLI control frame from the given data buffer.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public SliControlFrame(DataBuffer buffer)
            : base(RegisteredFedbackMessageType, buffer)
        {
            // Sets the type after parsing whatever value the buffer held.
            FeedbackMessageType = RegisteredFedbackMessageType;
        }
        
        /// <summary>
        /// Constructs an RTCP SLI control frame from the given SLI feedback message.
        /// </summary>
        /// <param name="sli">The SLI feedback message.</param>
        public SliControlFrame(Sli sli)
            : base(RegisteredFedbackMessageType)
        {

        }

        /// <summary>
        /// Constructs an RTCP SLI control frame from the given SLI feedback messages.
        /// </summary>
        /// <param name="slis">The SLI feedback messages.</param>
        public SliControlFrame(Sli[] slis)
            : base(RegisteredFedbackMessageType)
        {

        }
    }
}
