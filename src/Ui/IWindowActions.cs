/*
 * Actions that UI windows call on the host. Per-entry calls take an entry id; IWindowActions adds
 * app-wide settings, adding entries, bulk connect and disconnect, and installing updates.
 */
namespace pelneNor.Ui;

using pelneNor.Tunnels;
using System.Threading.Tasks;

internal interface IEntryActions
{
    Task SaveAsync(Entry entry);
    Task DeleteAsync(string id);
    void Connect(string id);
    Task DisconnectAsync(string id);
    void TrustNewKey(string id);
}

internal interface IWindowActions : EntryEditor.IEntryActions
{
    bool AutoEnable { get; }
    void SetAutoEnable(bool on);
    void SetLanguage(string language);
    Entry AddEntry();
    void ConnectAll();
    Task DisconnectAllAsync();
    void InstallUpdate();
}
