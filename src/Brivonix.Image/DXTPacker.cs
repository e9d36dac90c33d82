/*
 * Declares an empty public class with only a parameterless constructor.
 */
using System.Security.Permissions;
using System.Runtime.CompilerServices;
namespace Brivonix.Image
{
    public class DXTPacker
    {
        public DXTPacker()
        {
        }
    }
}
