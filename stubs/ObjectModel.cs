// Stand-in for the home-automation server's logic-node SDK (not served by any registry):
// the contracts that the node calls, written from its callers only.
using System;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>() where T : class;
    }

    public interface ITypeService
    {
        DoubleValueObject CreateDouble(string type, string name);

        DoubleValueObject CreateDouble(string type, string name, double defaultValue);

        BoolValueObject CreateBool(string type, string name, bool defaultValue);

        StringValueObject CreateString(string type, string name, string defaultValue);

        EnumValueObject CreateEnum(string type, string name, string[] values, string defaultValue);
    }

    public interface IPersistenceService
    {
        /// <summary>Returns the stored text, or null when nothing is stored under the key.</summary>
        string GetValue(LogicNodeBase node, string key);

        void SetValue(LogicNodeBase node, string key, string value);
    }

    public interface ISchedulerService
    {
        void InvokeIn(TimeSpan delay, Action action);
    }

    /// <summary>Thrown when the host's store cannot be read or written.</summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }

        public bool IsInput { get; set; }

        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public int DisplayOrder { get; set; }

        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }

        public bool IsDefaultShown { get; set; }
    }
}
