// Stand-in for the variable engine (AutoMate.VariableEngine): the variable description the runtime
// hands to the interpreter and the variable properties the interpreter lists back.
namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Imitates variable engine types: small enums, a plain variable record, and property objects
    /// whose ValueAsString returns the string they were given.
    /// </summary>
    public enum AccessLevel
    {
        Public
    }

    public enum VariableTextType
    {
        Normal
    }

    public enum AMVariableType
    {
        Generic
    }

    public enum AutoMateVariableScopeType
    {
        Local,
        FunctionInstance
    }

    public class Variable
    {
        public string Name { get; set; }
        public string DefaultValue { get; set; }
        public AccessLevel Accessibility { get; set; }
        public VariableTextType TextType { get; set; }
        public AMVariableType Type { get; set; }
    }

    public class VariablePropertiesOfType
    {
        private readonly string value;

        protected VariablePropertiesOfType(string name, string value)
        {
            Name = name;
            this.value = value;
        }

        public string Name { get; }

        public string ValueAsString()
        {
            return value;
        }
    }

    public class VariablePropertiesOfTypeVariable : VariablePropertiesOfType
    {
        public VariablePropertiesOfTypeVariable(string name, string value) : base(name, value)
        {
        }
    }
}
