/*
 * Bit flags for motion actions; the values are powers of two, so both can be set together.
 */
namespace BigScale.Core;

using System;

[Flags]
public enum PlayerMotionAction
{
    None = 0,
    PromoteToObject = 1,
    AttachMotionMaterial = 2,
}
