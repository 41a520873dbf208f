// Stand-in for the SharpBits.Base wrapper of Windows' Background Intelligent Transfer Service (BITS),
// which no registry serves and this machine lacks: only the members that the library calls.
namespace SharpBits.Base
{
    /// <summary>
    /// Unlike BITS, this stub has no upload job types.
    /// </summary>
    public enum JobType
    {
        Download
    }

    public enum JobPriority
    {
        ForeGround
    }

    public enum JobState
    {
        Queued,
        Connecting,
        Transferring,
        Suspended,
        Error,
        TransientError,
        Transferred,
        Acknowledged,
        Canceled
    }

    public enum ProxyUsage
    {
        Preconfig,
        NoProxy,
        Override
    }

    public enum AuthenticationScheme
    {
        Basic,
        Digest,
        Ntlm,
        Negotiate
    }

    public enum AuthenticationTarget
    {
        Server,
        Proxy
    }
}
