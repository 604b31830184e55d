/*
 * Records for progress updates and for a finished transfer's byte counts, timings and destination.
 */
namespace Zalvilia;

public record Update(string Message, double Percent, double MiBPerSecond, double SecondsLeft);

public record Result(
	string TransferId,
	int Connections,
	long TotalBytes,
	long SessionBytes,
	double DownloadSeconds,
	double VerifySeconds,
	int VerifiedAssets,
	string Destination);
