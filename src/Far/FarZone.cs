namespace BelriNia.EasyBake.Far
{
  // The pieces a zone's far terrain is meshed from, with their print and whether they came from the server.
  internal sealed class FarZone
  {
    public Vector2s Zone;
    public FarPiece[] Pieces;
    public ulong Print;
    public bool FromServer;
  }
}
