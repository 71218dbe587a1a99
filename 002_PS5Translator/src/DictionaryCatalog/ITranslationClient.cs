/*
 * Declares cancellable asynchronous translation calls; only Translate returns a string, while
 * Convert and Prepare complete without a result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DictionaryCatalog;

public interface ITranslationClient
{
    Task Convert(string source, string target, CancellationToken cancellationToken = default);

    Task<string> Translate(string text, CancellationToken cancellationToken = default);

    Task Prepare(string text, CancellationToken cancellationToken = default);
}
