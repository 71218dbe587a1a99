using System.Security.Cryptography.X509Certificates;

namespace PS5Translator.Core.TvPackaging;

/// <summary>
/// Bundle of author and distributor certificates with their chains and an
/// optional device‑profile XML used for Samsung Tizen packaging.
/// </summary>
public sealed record TizenCertificateBundle(
    X509Certificate2  AuthorCert,
    IReadOnlyList<X509Certificate2> AuthorChain,
    X509Certificate2  DistributorCert,
    IReadOnlyList<X509Certificate2> DistributorChain,
    string?           DeviceProfileXml = null);
