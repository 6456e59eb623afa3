namespace PribeVo.Core;

/// <summary>
/// The state a game tile shows.
///
///   Queued      Waiting for its turn to download
///   Downloading Game files are downloading
///   Paused      Download stopped; can be resumed later
///   Installing  Game files are being installed
///   Running     The game is running
///   Installed   Present on disk
///   UpdateAvailable  A newer version is available
///   NotInstalled
///   Failed      The last install or update did not finish
/// </summary>
public enum GameState { NotInstalled, Installed, UpdateAvailable, Queued, Downloading, Paused, Installing, Running, Failed }
