/// <summary>
/// A static holder for ColorState, an enum declared with no members.
/// </summary>
public static class AvailableColors
{
    public enum ColorState
    {
    }
}
