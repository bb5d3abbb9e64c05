/*
 * STAND-IN for the App's window, which is WPF and does not run here: sends one admin action
 * through the App's own AdminPipeClient and prints the service's answer. For CREATE_PAIR_QR it also
 * prints the airtouch://pair link that the App turns into the QR.
 *   admin GET_STATUS | CREATE_PAIR_QR | RESET_ALL | DEACTIVATE_LICENSE | REFRESH_BOOTSTRAP
 *   admin SAVE_CREDENTIAL '{"domain":"PC","username":"alice","password":"secret"}'
 *   admin REMOVE_DEVICE '{"device_id":"..."}'   admin ACTIVATE_LICENSE '{"license_key":"..."}'
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AirTouch.App;
using AirTouch.Shared;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: admin <ACTION> [json data]");
    return 2;
}
var data = args.Length > 1 ? JsonDocument.Parse(args[1]).RootElement : (JsonElement?)null;
var response = await AdminPipeClient.SendAsync(args[0], data);
var json = JsonSerializer.Serialize(response, new JsonSerializerOptions(ProtocolJson.Options) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
Console.WriteLine(json);
if (args[0] == "CREATE_PAIR_QR" && response.Ok)
{
    var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response.Data, ProtocolJson.Options)))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    Console.WriteLine($"airtouch://pair?v=1&d={b64}");
}
return response.Ok ? 0 : 1;
