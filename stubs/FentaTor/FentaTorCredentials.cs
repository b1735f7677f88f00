// Stand-in for the FentaTor .NET SDK: the client credentials, read from a credentials file with the keys "id" and "secret".
using System.Text.Json.Serialization;

namespace FentaTor
{
    public class FentaTorCredentials
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("secret")]
        public string Secret { get; set; }
    }
}
