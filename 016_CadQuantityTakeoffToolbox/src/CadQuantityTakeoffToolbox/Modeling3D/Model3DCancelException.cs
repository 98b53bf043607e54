/*
 * A sealed exception with no message that is thrown when drawing is cancelled.
 */
using System;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 画图被取消时抛出的异常。
    /// </summary>
    public sealed class Model3DCancelException : Exception
    {
        public Model3DCancelException() { }
    }
}
