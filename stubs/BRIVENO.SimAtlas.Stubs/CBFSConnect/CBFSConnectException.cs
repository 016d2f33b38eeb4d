// Stand-in for the CBFS Connect library's exception: a driver error with its Windows error code.
namespace callback.CBFSConnect;

public class CBFSConnectException : Exception
{
    public int Code { get; }

    public CBFSConnectException(int code, string message) : base(message)
    {
        Code = code;
    }
}
