/*
 * Event arguments that carry a tag's new value, which may be null.
 */
using System;

namespace Galvotra.Tags;

public class TagValueChangedArgs(object? newValue) : EventArgs
{
    public object? NewValue { get; } = newValue;
}
