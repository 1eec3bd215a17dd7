/// <summary>
/// Immutable record pairing a token slot id with its label, certificate fields, key id and Dll.
/// </summary>
internal record TokenInfo(ulong SlotId, string Label, string CertName, string CertSerial, byte[] CertBytes, byte[] KeyId, string Dll);
