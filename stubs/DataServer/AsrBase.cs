// Stand-in for Vector's AUTOSAR data server base (GenTool_CsDataServerAsrBase, Meta.Iface), which
// is not available here: the message, exception and collection types that the model control uses.
using System;
using System.Collections.Generic;

namespace GenTool_CsDataServerAsrBase
{
    /// <summary>
    /// A message that the data server raises about a file it cannot take.
    /// </summary>
    public interface IMessage
    {
        string Category { get; }
        string Id { get; }
        string Message { get; }
    }
}

namespace GenTool_CsDataServerAsrBase.Impl
{
    /// <summary>
    /// A message of the data server.
    /// </summary>
    public sealed class DataServerMessage : IMessage
    {
        public string Category { get; private set; }

        public string Id { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// Creates a message.
        /// </summary>
        public DataServerMessage(string category, string id, string message)
        {
            Category = category;
            Id = id;
            Message = message;
        }
    }

    /// <summary>
    /// Thrown when a file cannot be read as XML.
    /// </summary>
    public sealed class DataServerException : Exception
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public DataServerException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace Meta.Iface
{
    /// <summary>
    /// A collection of model values.
    /// </summary>
    public interface IMetaCollectionInstance : IEnumerable<string>
    {
    }

    /// <summary>
    /// A collection of model values, computed when it is asked for.
    /// </summary>
    public sealed class MetaCollectionInstance : List<string>, IMetaCollectionInstance
    {
        /// <summary>
        /// Creates the collection.
        /// </summary>
        public MetaCollectionInstance(IEnumerable<string> values)
            : base(values)
        {
        }
    }
}
