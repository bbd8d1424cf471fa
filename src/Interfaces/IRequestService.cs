/*
 * Runs an ApiRequest and returns its answer as T.
 */
using FENVOZO.Models;

namespace FENVOZO.Interfaces;

public interface IRequestService
{
    Task<T> Run<T>(ApiRequest request);
}
