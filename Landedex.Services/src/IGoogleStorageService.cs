/*
 * Works with Google Cloud Storage buckets: it signs a URL for a verb, a file and headers that is
 * valid for leaseTimeMinutes, lists the objects under a prefix, and deletes an object.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGoogleStorageService
{
    string GetSignedUrl(string verb, string bucketName, string fileName, Dictionary<string, string> headers, int leaseTimeMinutes);
    Task<IList<CloudStorageObject>> GetBucketObjects(string bucketName, string objectsPrefix);
    void DeleteObject(string bucketName, string fileName);
}
