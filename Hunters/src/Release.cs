/*
 * Records for a signed game release and the payload-plus-signature manifest envelope.
 */
namespace Hunters;
public record Release(int Schema,long Sequence,string Version,string Url,long Bytes,string Sha256,string ArchiveRoot,string EntryPoint,DateTimeOffset Expires,string Notes);
public record Envelope(string Payload,string Signature);
