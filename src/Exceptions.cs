using System;

namespace WeldeRia.MK.KSeF.Exceptions
{
    /// <summary>
    /// The operation was given up on purpose.
    /// </summary>
    public class AbortException : Exception
    {
        public AbortException(string message) : base(message) { }
    }


    /// <summary>
    /// KSeF answered 503: the service is unavailable for now.
    /// </summary>
    public class KSeFUnavailableException : Exception
    {
        public KSeFUnavailableException(string message) : base(message) { }
    }


    /// <summary>
    /// A call of the authentication flow was made without an authentication token.
    /// </summary>
    public class AuthenticationTokenRequiredException : Exception
    {
        public AuthenticationTokenRequiredException() : base("Brak tokenu uwierzytelniania") { }
    }


    /// <summary>
    /// No access token is held: authenticate first.
    /// </summary>
    public class AccessTokenRequiredException : Exception
    {
        public AccessTokenRequiredException() : base("Brak tokenu dostępowego") { }
    }


    /// <summary>
    /// The access token has expired and no usable refresh token is held.
    /// </summary>
    public class RefreshTokenRequiredException : Exception
    {
        public RefreshTokenRequiredException() : base("Brak ważnego tokenu odświeżania") { }
    }


    /// <summary>
    /// KSeF answered with its error body, which is kept parsed in Exception.
    /// </summary>
    public class KSeFException : Exception
    {
        public Model.V2.Exception? Exception { get; }

        public KSeFException(Model.V2.Exception? exception, string message) : base(message)
        {
            Exception = exception;
        }
    }
}
