namespace Rentetor.MetalSlug.Missions
{
    public enum EBiome
    {
        DesertTown,
        DesertRuins,
        Jungle,
        City,
        BlackMarket,
    }
}
