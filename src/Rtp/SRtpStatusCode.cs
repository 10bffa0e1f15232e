namespace GarriTor.Rtp
{
    /// <summary>
    /// Result of an SRTP call, as the SRTP library numbers it: 0 is success.
    /// </summary>
    public enum SRtpStatusCode
    {
        Ok = 0,
        Fail = 1,
        BadParameter = 2,
        AllocationFail = 3,
        DeallocationFail = 4,
        InitFail = 5,
        Terminus = 6,
        AuthenticationFail = 7,
        CipherFail = 8,
        ReplayFail = 9,
        ReplayOld = 10,
        AlgorithmFail = 11,
        NoSuchOperation = 12,
        NoContext = 13,
        CantCheck = 14,
        KeyExpired = 15,
        SocketError = 16,
        SignalError = 17,
        NonceBad = 18,
        ReadFail = 19,
        WriteFail = 20,
        ParseError = 21,
        EncodeError = 22,
        SemaphoreError = 23,
        PfkeyError = 24,
    }
}
