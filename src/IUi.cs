/*
 * Callbacks a UI implements for status, overall and per-file progress, idle, version.
 */
namespace PelmeNex;

interface IUi { void Status(string text, bool error = false); void Progress(double frac, string? speed = null); void FileProgress(long got, long total, double mbps); void Idle(); void Version(string name); }
