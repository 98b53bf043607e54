/*
 * Thrown when the user cancels a prompt; Run reports it as a cancellation.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>用户取消。</summary>
public sealed class Model3DCancelException : System.Exception
{
    public Model3DCancelException()
    {
    }
}
