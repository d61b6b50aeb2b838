/*
 * An internal class with no members.
 */
namespace Zalriza.License
{
    class RegisterInformation
    {
    }
}
