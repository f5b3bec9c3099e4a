using System;

namespace PeldaLin.IEDP.BaseClasses
{
    /// <summary>
    /// How the host program treats a plug-in form.
    /// </summary>
    public enum PlugRedenType
    {
        Redened
    }

    /// <summary>
    /// Marks a plug-in form with its PlugRedenType, read by the host program that loads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PlugRedenTypeAttribute : Attribute
    {
        public PlugRedenTypeAttribute(PlugRedenType type)
        {
            Type = type;
        }

        public PlugRedenType Type { get; }
    }
}
