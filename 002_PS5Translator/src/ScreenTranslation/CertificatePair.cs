namespace ScreenTranslation;

/// <summary>The client certificate and its private key (both PEM) a TV issued at pairing.</summary>
public sealed record CertificatePair(string CertPem, string KeyPem);
