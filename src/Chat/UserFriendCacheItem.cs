/*
 * Cache entry holding a user's friend list, keyed by "uid:" plus the user id, so id "42" gives key
 * "uid:42".
 */
using System;
using System.Collections.Generic;

using EvreVex.Vcp.IM.Contract;

namespace EvreVex.Vcp.MessageService.Chat;

[Serializable]
public class UserFriendCacheItem
{
    public List<UserFriend> Friends { get; set; }

    public UserFriendCacheItem()
    {
        Friends = new List<UserFriend>();
    }

    public UserFriendCacheItem(List<UserFriend> friends)
    {
        Friends = friends;
    }

    public static string CalculateCacheKey(string userId)
    {
        return "uid:" + userId;
    }
}
