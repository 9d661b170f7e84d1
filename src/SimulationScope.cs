namespace Canopy
{
    /// <summary>Form-finding strategy (TuningParameters.Strategy), cast from the panel's int; BrepMeshBuilder branches on it.</summary>
    public enum SimulationScope
    {
        Mesh = 0,
        Translate = 1,
        Presinter_1_8 = 2
    }
}
