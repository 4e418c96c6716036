namespace BelriNia.EasyBake.Indirect
{
    // The main-thread phases timed a frame, indexed as PhName and the Ph* constants of EbmIndirect.
    internal enum Ph
    {
        Groups, Ensure, Upload, Looks, Cull, Cells, CellsSphere, CellsFace, Draw,
        RecCasc, RecLocal, Other, Sync, CamLoop, DrawTicks, Count
    }

    // Why the cell verdict was not reused, indexed as CrPerCellWhyNames.
    internal enum CrPerCellWhy
    {
        SunMoved, Projection, Shape, Origin, View, CascadeSphere, LightSphere
    }
}
