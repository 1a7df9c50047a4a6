namespace Garvoto.Commons.OpusCodec.Opus
{
    /// <summary>
    /// Native Opus control request codes. Set requests are even, and the matching Get request is
    /// the next odd number.
    /// </summary>
    public enum Ctl
    {
        /// <summary>
        /// Configures the encoder's bit rate in bits/second. Valid values are 500 to 512000, as 
        /// well as Auto and Max.
        /// </summary>
        SetBitrateRequest = 4002,

        /// <summary>
        /// Gets the encoder's configured bit-rate in bits/second.
        /// </summary>
        GetBitrateRequest = 4003,

        /// <summary>
        /// Enables or disables in-band forward error correction in the encoder. 
        /// 0 disables it, 1 enables it. It is disabled by default and only works for
        /// the SILK or hybrid encoder modes (OPUS_SET_APPLICATION must be set to 
        /// OPUS_APPLICATION_VOIP or OPUS_APPLICATION_AUDIO). It will be forcibly 
        /// turned off in CELT-only mode (OPUS_SET_APPLICATION set to 
        /// OPUS_APPLICATION_RESTRICTED_LOWDELAY) because in-band FEC will currently 
        /// just corrupt to output in such case.
        /// </summary>
        SetInbandFECRequest = 4012,

        /// <summary>
        /// Gets encoder's configured forward error correction state. See SET_INBAND_FEC_REQUEST 
        /// for more information.
        /// </summary>
        GetInbandFECRequest = 4013,
    }
}
