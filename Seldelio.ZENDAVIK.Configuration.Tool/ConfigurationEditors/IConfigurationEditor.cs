/*
 * Defines what an editor exposes: refreshing its view, validating its configuration, taking focus,
 * clipboard-style commands and reacting to target connection changes.
 */
namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interface for a configuration editor.
    /// </summary>
    interface IConfigurationEditor
    {
        void UpdateView();
        bool CheckConfiguration();
        void AcceptVisualFocus();
        void HandleCopyCommand();
        void HandlePasteCommand();
        void HandleDeleteCommand();
        void HandleSelectAllCommand();
        void TargetConnectionStateChanged(bool connected);
    }
}
