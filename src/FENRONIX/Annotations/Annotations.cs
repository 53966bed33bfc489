using System;

namespace FENRONIX.Annotations {
  public enum AssertionConditionType {
    /// <summary>
    /// Indicates the marked parameter should be evaluated to true.
    /// </summary>
    IS_TRUE = 0,

    /// <summary>
    /// Indicates the marked parameter should be evaluated to false.
    /// </summary>
    IS_FALSE = 1,

    /// <summary>
    /// Indicates the marked parameter should be evaluated to null value.
    /// </summary>
    IS_NULL = 2,

    /// <summary>
    /// Indicates the marked parameter should be evaluated to not null value.
    /// </summary>
    IS_NOT_NULL = 3,
  }

  [Flags]
  public enum CollectionAccessType {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    /// <summary>
    /// Value 6 sets the ModifyExistingContent bit (2) plus bit 4, so a test for
    /// ModifyExistingContent also matches UpdatedContent.
    /// </summary>
    UpdatedContent = 6,
  }

  [Flags]
  public enum ImplicitUseKindFlags {
    /// <summary>
    /// Default 7 combines Access, Assign and InstantiatedWithFixedConstructorSignature, and leaves
    /// out the value 8.
    /// </summary>
    Default = 7,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8,
  }

  [Flags]
  public enum ImplicitUseTargetFlags {
    Default = 1,
    Itself = 1,
    Members = 2,
    WithMembers = 3,
  }
}
