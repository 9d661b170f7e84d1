namespace Canopy
{
    /// <summary>How the Kiwi3D deck loads the body (SimulationParameters.SourceBody, ModelWriter).</summary>
    public enum BodyInput
    {
        Static,
        Dynamic,
        Modal
    }
}
