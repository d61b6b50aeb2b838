/*
 * Holds license constants: a two-value validation option enum and two product ID strings.
 */
namespace Zalriza.License;

public enum ValidateOptions
{
  NoThrow,
  ThrowInvalid
}

public static class GxProducts
{
  public const string PdfProductId = "pdf";
  public const string TsaProductId = "tsa";
}
