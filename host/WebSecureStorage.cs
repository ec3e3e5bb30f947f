using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Host;

/// <summary>
/// The secure storage of the web client, which has no storage of its own: the content lives in
/// memory and in the blob the UI keeps. The UI hands the blob over in ready (SaveFromBlob); after
/// each change the content goes back to the UI as storedSettings.
/// </summary>
public class WebSecureStorage : JsonSecureStorage, ISecureStorage
{
    /// <summary>
    /// Set once the LogicFactory has built it; until then changes are kept but not sent.
    /// </summary>
    public StatusProvider StatusProvider { get; set; }

    protected override void Save() => StatusProvider?.SendStoredSettings(Serializer.ToJson(Data));

    /// <summary>
    /// Takes the blob's content in place of the current one and loads its profiles. A blob that
    /// cannot be read is refused and the current content stays; the same content changes nothing.
    /// OnReload is not raised: the profiles reload of the setup wipes the storage first.
    /// </summary>
    public void SaveFromBlob(string blob)
    {
        SecureStorageData data;
        try
        {
            data = Serializer.ToObject<SecureStorageData>(blob) ?? throw new FormatException("the stored settings are empty");
            if (typeof(SecureStorageData).GetProperties().Any(p => p.GetValue(data) == null))
            {
                throw new FormatException("the stored settings lack a part");
            }
        }
        catch (FormatException e)
        {
            Log.Warn($"Refused the stored settings of the UI, keeping the current ones: {e.Message}");
            return;
        }

        lock (Lock)
        {
            if (Serializer.ToJson(data) == Serializer.ToJson(Data))
            {
                return;
            }
            Data = data;
        }

        Log.Info($"Loaded the stored settings of the UI: {data.Profiles.Count} profile(s).");
        StatusProvider?.SetupLogic.StartUpAsync();
    }
}
