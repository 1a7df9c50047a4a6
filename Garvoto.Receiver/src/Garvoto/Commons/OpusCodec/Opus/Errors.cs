namespace Garvoto.Commons.OpusCodec.Opus
{
    /// <summary>
    /// Lists the error codes that native Opus can return.
    /// </summary>
    public enum Errors
    {
        /// <summary>
        /// No error.
        /// </summary>
        OK = 0,

        /// <summary>
        /// Invalid request.
        /// </summary>
        BadArg = -1,

        /// <summary>
        /// Buffer size too small.
        /// </summary>
        BufferToSmall = -2,

        /// <summary>
        /// Internal error.
        /// </summary>
        InternalError = -3,

        /// <summary>
        /// Corrupted packet.
        /// </summary>
        InvalidPacket = -4,

        /// <summary>
        /// Request not implemented.
        /// </summary>
        Unimplemented = -5,

        /// <summary>
        /// Invalid state.
        /// </summary>
        InvalidState = -6,

        /// <summary>
        /// Memory allocation has failed.
        /// </summary>
        AllocFail = -7,
    }
}
