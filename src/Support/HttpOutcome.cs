namespace SOLNOTEC.Support
{
    /// <summary>
    /// What became of one request made by <see cref="SOLNOTECHttp"/>.
    /// </summary>
    public enum HttpOutcome
    {
        Ok,         //2xx.
        Refused,    //401 or 403: the peer does not accept our credentials.
        Later,      //429 or 503: the peer is busy, try again later.
        NoAnswer,   //No connection, a timeout, or nothing was sent.
        Failed      //Any other status.
    }
}
