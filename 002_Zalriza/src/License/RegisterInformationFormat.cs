using Newtonsoft.Json;

// ReSharper disable CheckNamespace
namespace Zalriza.License;
// ReSharper restore CheckNamespace

public enum RegisterInformationFormat
{
    /// <summary>
    /// Values are numbered by declaration order, so reordering changes stored formats.
    /// </summary>
    V1UserInfo,
    V2RegisterInformation,
    V3Xml
}
