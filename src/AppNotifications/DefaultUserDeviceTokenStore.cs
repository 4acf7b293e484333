/*
 * Looks up the APN tokens of users' active devices, grouped by user id. Up to 1000 ids go to the
 * device repository in one query. Larger lists are cut into chunks of 1000 in input order. Each
 * chunk goes through ProcessBatchAsync, and the per-user lists are merged into one dictionary.
 * Timing and counts are logged for the batched path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.IdentityDevice.Devices;
using Verto.Vcp.Uow;

namespace EvreVex.Vcp.MessageService.AppNotifications;

[Dependency(TryRegister = true)]
public class DefaultUserDeviceTokenStore : IUserDeviceTokenStore, ITransientDependency
{
    protected IDeviceRepository DeviceRepository { get; }
    protected ILogger<DefaultUserDeviceTokenStore> Logger { get; }

    public DefaultUserDeviceTokenStore(
        IDeviceRepository deviceRepository,
        ILogger<DefaultUserDeviceTokenStore> logger)
    {
        DeviceRepository = deviceRepository;
        Logger = logger;
    }

    /// <summary>
    /// Users with no active device, or only devices with blank tokens, are absent from the result
    /// rather than mapped to an empty list. An empty input gives an empty dictionary from a single
    /// query. Example: 2500 ids give batchCount = ceil(2.5) = 3, with batches of 1000, 1000 and
    /// 500.
    /// </summary>
    [UnitOfWork]
    public async Task<Dictionary<Guid, List<string>>> GetBindRegistrationTokensByUserAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken = default)
    {
        // The enumerable is materialised once, so Count and the repeated Skip/Take read the same
        // list.
        var userIdsList = userIds.ToList();
        var totalUsers = userIdsList.Count;
        
        // If the list is small enough, process it directly
        if (totalUsers <= 1000)
        {
            // This path returns ProcessBatchAsync's dictionary directly, with no logging or
            // timing.
            return await ProcessBatchAsync(userIdsList, cancellationToken);
        }

        // For large lists, split into batches to avoid SQL Server parameter limits
        var batchCount = (int)Math.Ceiling(totalUsers / 1000.0);
        Logger.LogInformation("Splitting {TotalUsers} user IDs into {BatchCount} batches of {BatchSize} to avoid SQL Server parameter limits",
            totalUsers, batchCount, 1000);

        var stopwatch = Stopwatch.StartNew();
        var result = new Dictionary<Guid, List<string>>();

        for (var i = 0; i < batchCount; i++)
        {
            var skip = i * 1000;
            // Batch i covers indexes i*1000 to i*1000+999; for i = 2 of 2500 ids, it holds the
            // last 500.
            var batch = userIdsList.Skip(skip).Take(1000).ToList();
            
            if (batch.Any())
            {
                var batchResult = await ProcessBatchAsync(batch, cancellationToken);
                
                // Merge results from this batch into the final result
                foreach (var kvp in batchResult)
                {
                    // A key can already be present only when the same user id appears in two
                    // different batches of the input. The set holds the tokens from earlier
                    // batches and is checked before each new token is appended.
                    if (result.ContainsKey(kvp.Key))
                    {
                        // Merge tokens, avoiding duplicates
                        var existingTokens = new HashSet<string>(result[kvp.Key]);
                        foreach (var token in kvp.Value)
                        {
                            if (!existingTokens.Contains(token))
                            {
                                result[kvp.Key].Add(token);
                            }
                        }
                    }
                    else
                    {
                        // The batch's own list object is reused as the result entry, not copied.
                        result[kvp.Key] = kvp.Value;
                    }
                }
                
                // The device count is recomputed over all users merged so far on every batch.
                Logger.LogDebug("Processed batch {BatchNumber}/{BatchCount} ({BatchSize} users). Total devices found so far: {DeviceCount}",
                    i + 1, batchCount, batch.Count, result.Values.Sum(v => v.Count));
            }
        }

        stopwatch.Stop();
        Logger.LogInformation("Completed processing {TotalUsers} users in {BatchCount} batches. Found {DeviceCount} devices across {UserCount} users. Duration: {Duration}ms",
            totalUsers, batchCount, result.Values.Sum(v => v.Count), result.Count, stopwatch.ElapsedMilliseconds);

        return result;
    }

    /// <summary>
    /// Processes a single batch of user IDs to get their device tokens
    /// </summary>
    /// <param name="userIds">List of user IDs to process (should be <= 1000)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary of user ID to device tokens for this batch</returns>
    protected virtual async Task<Dictionary<Guid, List<string>>> ProcessBatchAsync(List<Guid> userIds, CancellationToken cancellationToken = default)
    {
        // Repository filtering to active devices for the given ids, done in one query per batch.
        var devices = await DeviceRepository.GetListActiveByUsersAsync(userIds, cancellationToken);

        var result = new Dictionary<Guid, List<string>>();
        foreach (var device in devices)
        {
            // Devices with a null, empty or whitespace ApnToken are ignored.
            if (string.IsNullOrWhiteSpace(device.ApnToken))
            {
                continue;
            }

            if (!result.ContainsKey(device.UserId))
            {
                result[device.UserId] = new List<string>();
            }

            // Within one batch, a token repeated across a user's devices is added again.
            result[device.UserId].Add(device.ApnToken);
        }

        return result;
    }
}
