/*
 * Settings shared by the whole service.
 */
using System.Text.Json;

public static class Global
{
    /// <summary>
    /// Used for every JSON body the service writes.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultJsonSerializerOptions = new(JsonSerializerDefaults.Web);
}
