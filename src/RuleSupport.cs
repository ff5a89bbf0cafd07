namespace Pelmemex.BioMark.BiomarkC19I
{
    /// <summary>
    /// Named by a static using in IRuleProcessor.cs; it holds no members.
    /// </summary>
    public static class RuleSupport
    {
    }
}
