/*
 * Three loop modes; None is zero, so it is the default value.
 */
namespace EvreTro.Models;

public enum LoopMode
{
    None,
    One,
    All
}
