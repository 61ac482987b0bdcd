/*
 * Key-indexed store of JSON responses with existence check, lookup and save.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface IIdempotencyService
{
    Task<bool> CheckIfKeyExistsAsync(string key);
    Task<string?> GetResponseAsync(string key);
    Task StoreResponseAsync(string key, string responseJson);
}
