// Stand-in for the game's backend (client protocol types): results and errors, requests, the error exception and login credentials.
using System;
using Catapult.Protocol;
using Catapult.Protocol.Internal;

namespace Catapult.Protocol
{
    public class Result
    {
        public bool IsSuccess { get; set; }
        public ErrorDescription Error { get; set; }

        public static Result<T> Success<T>(T body) => new Result<T> { IsSuccess = true, Body = body };

        public static Result<T> Failure<T>(string message, int? serverCode = null) => new Result<T> { Error = ErrorDescription.Of(message, serverCode) };
    }

    public class Result<T> : Result
    {
        public T Body { get; set; }
    }

    public class Request
    {
        private static int _counter;
        private readonly string _id;

        public Request(string name = null)
        {
            _id = (name ?? "request") + "-" + (++_counter);
        }

        public string GetRequestId() => _id;
    }
}

namespace Catapult.Protocol.Internal
{
    public class ErrorDescription
    {
        public string Message { get; set; }
        public ErrorDetails Details { get; set; }

        internal static ErrorDescription Of(string message, int? serverCode) => new ErrorDescription { Message = message, Details = new ErrorDetails { ServerCode = serverCode } };
    }

    public class ErrorDetails
    {
        public int? ServerCode { get; set; }
    }
}

namespace Catapult.Network.Exceptions
{
    public class ErrorResultException : Exception
    {
        public ErrorResultException(Result result, Request request, int? serverCode = null)
            : base(result?.Error?.Message ?? "Request failed")
        {
            Result = result;
            Request = request;
            ServerCode = serverCode;
        }

        public int? ServerCode { get; }
        public Result Result { get; }
        public Request Request { get; }
    }
}

namespace Catapult.Credentials
{
    public class LoginCredential
    {
        public string CredentialTypeId { get; set; }
        public string Value { get; set; }

        public interface ICredentialProvider
        {
            bool CanBeCached { get; }
            IObservable<LoginCredential> GetCredential();
            void OnAccountCreated(LoginCredential credential);
        }
    }
}
