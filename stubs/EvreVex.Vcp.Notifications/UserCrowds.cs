// Stand-in for the notifications module's user crowds (EvreVex.Vcp.Notifications): the members of
// each crowd come from UserCrowdOptions, which the host configures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.Notifications;

public class UserCrowdOptions
{
    /// <summary>
    /// Members by cluster, then by crowd name.
    /// </summary>
    public Dictionary<string, Dictionary<string, List<UserCrowdUser>>> Crowds { get; set; } = new();
}

public class UserCrowdUser
{
    public Guid UserId { get; set; }

    public string UserName { get; set; }
}

public class UserCrowdSnapshot
{
    /// <summary>
    /// Position after the last user of the snapshot.
    /// </summary>
    public int Cursor { get; set; }

    public List<UserCrowdUser> Users { get; set; }
}

public class UserCrowdManager : ITransientDependency
{
    protected UserCrowdOptions Options { get; }

    public UserCrowdManager(IOptions<UserCrowdOptions> options)
    {
        Options = options.Value;
    }

    public Task<(int TotalCount, List<UserCrowdUser> Users)> GetUsersAsync(string userCrowdCluster, string userCrowd, int skipCount, int maxResultCount)
    {
        var users = GetMembers(userCrowdCluster, userCrowd);
        return Task.FromResult((users.Count, users.Skip(skipCount).Take(maxResultCount).ToList()));
    }

    public Task<UserCrowdSnapshot> GetSnapshotAsync(string userCrowdCluster, string userCrowd, CancellationToken cancellationToken = default)
    {
        var users = GetMembers(userCrowdCluster, userCrowd).ToList();
        return Task.FromResult(new UserCrowdSnapshot { Cursor = users.Count, Users = users });
    }

    protected List<UserCrowdUser> GetMembers(string userCrowdCluster, string userCrowd)
    {
        return Options.Crowds.GetValueOrDefault(userCrowdCluster)?.GetValueOrDefault(userCrowd) ?? new List<UserCrowdUser>();
    }
}
