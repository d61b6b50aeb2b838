/*
 * Declares an empty public class with no members.
 */
namespace PdfSignLib {
	public class Class1 {
	}
}
