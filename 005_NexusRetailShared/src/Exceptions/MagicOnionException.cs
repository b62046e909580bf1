/*
 * A gRPC RpcException subtype whose constructors only forward to the base. The first one builds
 * the Status from a code and a message, so callers can throw without creating a Status.
 */
using Grpc.Core;
using System;

namespace Nexus.Retail.Shared.Exceptions
{
    [Serializable]
    public class MagicOnionException : RpcException
    {
        public MagicOnionException(StatusCode statusCode, string message)
            : base(new Status(statusCode, message)) { }

        public MagicOnionException(Status status)
            : base(status) { }

        public MagicOnionException(Status status, Metadata trailers)
            : base(status, trailers) { }

        public MagicOnionException(Status status, Metadata trailers, string message)
            : base(status, trailers, message) { }
    }
}
