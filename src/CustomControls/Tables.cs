namespace Lorrovan.CustomControls
{
    /// <summary>
    /// Named only by the `using static` in ViewModels/SocketManager.NestedTypes.cs; none of its members is
    /// used there.
    /// </summary>
    public static class Tables { }
}
