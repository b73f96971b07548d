/*
 * Shared enums for the two lanes, numbered from 1, and the settings pages.
 */
namespace Peldevik.DragRacing.Local;
internal enum LaneId{Lane1=1,Lane2=2}
internal enum SettingsPage{Chronometers,Printers,ChannelMapping,LiveSecretariat,DisplayPanels}
