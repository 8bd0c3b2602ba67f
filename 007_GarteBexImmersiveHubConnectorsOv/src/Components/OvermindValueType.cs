namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

/// <summary>
/// The value types that the **Overmind** understands.
/// </summary>
public enum OvermindValueType
{
    /// <summary>
    /// A invalid value type was being specified.
    /// </summary>
    Unknow = 0,
    
    /// <summary>
    /// The type to be applied is a **any value**.
    /// </summary>
    Any = 1,
    
    /// <summary>
    /// Means the value is a **boolean** type to be applied.
    /// </summary>
    Boolean,
    
    /// <summary>
    /// Means the value is a **integer** type to be applied.
    /// </summary>
    Integer,

    /// <summary>
    /// Means the value is a **string** type to be applied.
    /// </summary>
    String,

    /// <summary>
    /// Means the value is a **color** type to be applied.
    /// </summary>
    Color,

    /// <summary>
    /// Means the value is a **image** type to be applied.
    /// </summary>
    Image,
    
    /// <summary>
    /// Means the value is a **vector** type to be applied.
    /// </summary>
    Array,

    /// <summary>
    /// Means the value is a GIS vector type to be applied.
    /// </summary>
    GISVector,

    /// <summary>
    /// Means the value is a **floating-point** type to be applied.
    /// </summary>
    Single,
    
    /// <summary>
    /// Means the value is a **date &amp; time** type to be applied.
    /// </summary>
    DateTime,
    
    /// <summary>
    /// Means the value is a **GUID** type to be applied.
    /// </summary>
    Guid,

    /// <summary>
    /// Means the value is a **small integer** value.
    /// </summary>
    SmallInteger,

    /// <summary>
    /// Means the value type is a **URL**.
    /// </summary>
    Url,

    /// <summary>
    /// Means no value type is given.
    /// </summary>
    Empty,

    /// <summary>
    /// Means the value is a **component**.
    /// </summary>
    Component,

    /// <summary>
    /// Means the value has **terminated**.
    /// </summary>
    Terminated,
}
