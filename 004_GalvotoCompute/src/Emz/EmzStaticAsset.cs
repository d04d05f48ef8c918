namespace Galvoto.Compute.Emz;

/// <summary>A file the local EMZ server sends: its bytes and the HTTP status to answer with.</summary>
public sealed record EmzStaticAsset(byte[] Content, int StatusCode);
