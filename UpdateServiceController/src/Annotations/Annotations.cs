using System;

namespace UpdateServiceController.Annotations
{
    /// <summary>
    /// Any use of this attribute triggers a compiler warning that shows the message above.
    /// </summary>
    [Obsolete("Use [ContractAnnotation('=> halt')] instead")]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TerminatesProgramAttribute : Attribute { }

    /// <summary>
    /// AllowMultiple defaults to false, so this can be applied at most once per method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LinqTunnelAttribute : Attribute { }

    /// <summary>
    /// Valid on parameters only, and at most once per parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NoEnumerationAttribute : Attribute { }

    /// <summary>
    /// Valid on parameters only, and at most once per parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RegexPatternAttribute : Attribute { }

    /// <summary>
    /// Marks a type that acts as an items control in XAML markup.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlItemsControlAttribute : Attribute { }

    /// <summary>
    /// Marks a property that binds the items of an items control in XAML markup.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class XamlItemBindingOfItemsControlAttribute : Attribute { }

    /// <summary>
    /// Lets you specify a child control type for a control being declared in the .aspx file.
    /// </summary>
    /// <example>See the following example of the attribute usage:
    /// <code>[AspChildControlType("Item", typeof(MenuItem))]</code></example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AspChildControlTypeAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AspChildControlTypeAttribute"/> class.
        /// </summary>
        /// <param name="tagName">Name of the child control tag.</param>
        /// <param name="controlType">Type of the child control.</param>
        public AspChildControlTypeAttribute(string tagName, Type controlType)
        {
            // Both values are stored without any checks and cannot be changed after construction.
            TagName = tagName;
            ControlType = controlType;
        }

        /// <summary>
        /// Gets the name of the child control tag.
        /// </summary>
        /// <value>The name of the tag.</value>
        public string TagName { get; private set; }

        /// <summary>
        /// Gets the type of the child control.
        /// </summary>
        /// <value>The type of the child control.</value>
        public Type ControlType { get; private set; }
    }

    /// <example>See the following example of the attribute usage:
    /// <code>[AspDataField]</code></example>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class AspDataFieldAttribute : Attribute { }

    /// <example>See the following example of the attribute usage:
    /// <code>[AspDataFields]</code></example>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class AspDataFieldsAttribute : Attribute { }

    /// <example>See the following example of the attribute usage:
    /// <code>[AspMethodProperty]</code></example>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AspMethodPropertyAttribute : Attribute { }

    /// <summary>
    /// Lets you specify a required attribute in a control usage.
    /// </summary>
    /// <example>See the following example of the attribute usage:
    /// <code>[AspRequiredAttributeAttribute("attributeName")]</code></example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AspRequiredAttributeAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AspRequiredAttributeAttribute"/> class.
        /// </summary>
        /// <param name="attribute">The required attribute.</param>
        public AspRequiredAttributeAttribute([NotNull] string attribute)
        {
            // Inside this class the name Attribute means the property, not the System.Attribute
            // base type. The value is stored as given.
            Attribute = attribute;
        }

        /// <summary>
        /// Gets the name of the required attribute.
        /// </summary>
        /// <value>The name of the required attribute.</value>
        public string Attribute { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AspTypePropertyAttribute : Attribute
    {
        public bool CreateConstructorReferences { get; private set; }

        /// <summary>
        /// The flag can only be set here, because the property setter is private.
        /// </summary>
        public AspTypePropertyAttribute(bool createConstructorReferences)
        {
            CreateConstructorReferences = createConstructorReferences;
        }
    }

    /// <summary>
    /// RazorInjectionAttribute is used to register injected properties in the CLASS_DECLARATION section
    /// which are not picked up automatically by ReSharper
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorInjectionAttribute : Attribute
    {
        /// <summary>
        /// Creates a new RazorInjectionAttribute
        /// </summary>
        /// <param name="type">The type of the injected property</param>
        /// <param name="fieldName">The name of the injected property</param>
        public RazorInjectionAttribute(string type, string fieldName)
        {
            // Inside this class the simple name Type means this string property, so System.Type
            // must be written out in full here.
            Type = type;
            FieldName = fieldName;
        }

        /// <summary>
        /// The type of the injected property
        /// </summary>
        public string Type { get; private set; }

        /// <summary>
        /// The name of the injected property
        /// </summary>
        public string FieldName { get; private set; }
    }


    /// <summary>
    /// Razor attribute. Indicates that the marked method is an @helper Razor component
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorHelperCommonAttribute : Attribute { }

    /// <summary>
    /// Razor attribute applied to a layout property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RazorLayoutAttribute : Attribute { }

    /// <summary>
    /// Razor attribute. Indicates that the marked method writes data to the output buffer and that
    /// its first parameter is a format string lacking the @ prefix
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteLiteralMethodAttribute : Attribute { }

    /// <summary>
    /// Razor attribute. Indicates that the marked method writes data to the output buffer and that
    /// its first parameter is a format string with the @ prefix
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteMethodAttribute : Attribute { }

    /// <summary>
    /// Razor attribute. Indicates that the marked parameter is format string with the @ prefix
    /// that is used to format other parameters of the marked method
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : Attribute { }

    /// <summary>
    /// Prevents the Member Reordering feature from tossing members of the marked class.
    /// </summary>
    /// <remarks>
    /// The attribute must be mentioned in your member reordering patterns
    /// </remarks>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NoReorder : Attribute { }

    /// <summary>
    /// This enum is not a Flags enum. The explicit values 0 to 3 are distinct codes that are not
    /// meant to be combined, and they keep their numbers even if the members are reordered.
    /// </summary>
    public enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3,
    }

    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Zero matches every value under HasFlag, so test for None with equality instead.
        /// </summary>
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// Equals 2 | 4 = 6, so a check for ModifyExistingContent also matches UpdatedContent, but
        /// a check for UpdatedContent does not match ModifyExistingContent alone.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4,
    }

    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Declared ahead of the members it combines, which C# allows inside an enum. Its value is
        /// 1 | 2 | 4 = 7, so it leaves out InstantiatedNoFixedConstructorSignature (8).
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// This is the only bit outside Default, so it has to be named explicitly to take effect.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        /// <summary>
        /// Equals 1 | 2 = 3. Default (1) covers only Itself, not Members.
        /// </summary>
        WithMembers = Itself | Members,
    }
}
