/*
 * Marks double properties whose values Process replaces with their absolute values.
 */
using System;

namespace GARSANO.Peakjuggler.Utils.Reflection.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public class AbsAttribute : Attribute
    {
    }
}
