/*
 * Runs the terminal search as a hosted background loop: one BoardingManager.SearchAsync at start,
 * then another 30 seconds after each search ends, until the host stops.
 */
namespace BRIRENEX.APP.Services;

/// <summary>
/// Sucht beim Start und danach in festem Abstand nach Kartenterminals.
/// </summary>
public class BoardingWorker : BackgroundService
{
    private static readonly TimeSpan _interval = TimeSpan.FromSeconds(30);
    private readonly BoardingManager _boardingManager;

    public BoardingWorker(BoardingManager boardingManager)
    {
        _boardingManager = boardingManager;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await _boardingManager.SearchAsync(stoppingToken);
            // The wait starts only after a search has finished, so searches never overlap;
            // cancellation during the wait throws and ends the loop.
            await Task.Delay(_interval, stoppingToken);
        }
    }
}
