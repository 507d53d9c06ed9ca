using System;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
    /// <summary>
    /// Class represeting a simulcast stream ("a=(send|recv)").
    /// </summary>
    public class SimulcastStream
    {
        /// <summary>
        /// Gets the simulcast stream IDs.
        /// </summary>
        public SimulcastStreamId[] Ids { get; private set; }

        /// <summary>
        /// Creates a simulcast stream.
        /// </summary>
        /// <param name="id">Simulcast stream ID.</param>
        public SimulcastStream(SimulcastStreamId id)
            : this(id == null ? null : new SimulcastStreamId[] { id })
        {
        }

        /// <summary>
        /// Creates a simulcast stream.
        /// </summary>
        /// <param name="ids">Simulcast stream IDs.</param>
        public SimulcastStream(SimulcastStreamId[] ids)
        {
            // The single-ID constructor maps a null ID to a null array, so it fails here with the
            // same message.
            if (ids == null)
            {
                throw new Exception("Simulcast stream 'IDs' cannot be null.");
            }
            if (ids.Length == 0)
            {
                throw new Exception("Simulcast stream requires at least one ID.");
            }
            // The caller's array is stored, not copied, and its elements are not null-checked.
            Ids = ids;
        }
    }

    /// <summary>
    /// Class represeting a simulcast direction ("a=(send|recv)").
    /// </summary>
    public class SimulcastDirection
    {
        /// <summary>
        /// "send" value.
        /// </summary>
        public static string Send { get { return "send"; } }

        /// <summary>
        /// "recv" value.
        /// </summary>
        public static string Receive { get { return "recv"; } }
    }

    /// <summary>
    /// Class represeting a simulcast stream description ("a=(send|recv)").
    /// </summary>
    public class SimulcastStreamDescription
    {
        private string _Direction;
        /// <summary>
        /// Gets the direction.
        /// </summary>
        public string Direction
        {
            get
            {
                return _Direction;
            }
            private set
            {
                // Only the exact lowercase "send" or "recv" is valid.
                if (!DirectionIsValid(value))
                {
                    throw new Exception(string.Format("Simulcast stream description 'direction' cannot be '{0}'.", value));
                }
                _Direction = value;
            }
        }
        private bool DirectionIsValid(string direction)
        {
            var directions = new string[] { SimulcastDirection.Send, SimulcastDirection.Receive };
            foreach (var dir in directions)
            {
                if (direction == dir)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the simulcast streams.
        /// </summary>
        public SimulcastStream[] Streams { get; private set; }

        /// <summary>
        /// Creates a simulcast stream description.
        /// </summary>
        /// <param name="direction">Direction.</param>
        /// <param name="streams">Streams.</param>
        public SimulcastStreamDescription(string direction, SimulcastStream[] streams)
        {
            // The null check runs first so that a null direction gets a clearer message than the
            // setter's validation would give.
            if (direction == null)
            {
                throw new Exception("Simulcast stream description 'direction' cannot be null.");
            }
            if (streams == null)
            {
                throw new Exception("Simulcast stream description 'streams' cannot be null.");
            }
            if (streams.Length == 0)
            {
                throw new Exception("Simulcast stream description requires at least one stream.");
            }
            Direction = direction;
            // Streams are stored without copying, and null elements are not checked.
            Streams = streams;
        }
    }

    /// <summary>
    /// Class representing RID direction ("a=rid").
    /// </summary>
    public class RidDirection
    {
        /// <summary>
        /// "send" value.
        /// </summary>
        public static string Send { get { return "send"; } }

        /// <summary>
        /// "recv" value.
        /// </summary>
        public static string Receive { get { return "recv"; } }
    }
}
