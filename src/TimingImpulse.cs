/*
 * Holds one timing event as a record of its channel, time of day and raw text.
 */
namespace Peldevik.DragRacing.Local;

internal sealed record TimingImpulse(string Channel, TimeSpan TimeOfDay, string Raw);
