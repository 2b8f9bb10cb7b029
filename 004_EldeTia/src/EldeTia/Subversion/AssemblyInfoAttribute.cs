/*
 * Declares an internal attribute that takes one string argument and stores nothing.
 */
namespace EldeTia.Subversion
{
    using System;

    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {

        }
    }
}
