namespace EvreVex.Vcp.MessageService.Chat;

public static class ChatNotificationNames
{
    public const string GroupName = "EvreVex.Vcp.IM.Chat";
    public static class UserFriend
    {
        /// <summary>
        /// Each name is GroupName plus a dotted suffix, for example
        /// EvreVex.Vcp.IM.Chat.UserFriend.
        /// </summary>
        public const string Default = $"{GroupName}.UserFriend";
        /// <summary>
        /// ⭐新的好友请求
        /// </summary>
        public const string NeedValidation = $"{GroupName}.UserFriend.NeedValidation";
    }
}
