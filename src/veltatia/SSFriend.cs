/*
 * Wraps Hydra friend records and offers static helpers that add, remove and list friends for the
 * signed-in account. The helpers report through callbacks carrying a success flag, error text and
 * optional data. An instance only reads the account id and user name through its wrapped Friend.
 * Removal and listing return without any callback when the client is not initialized, while adding
 * calls the account directly.
 */
using System;
using System.Collections.Generic;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;

namespace veltatia
{
    public class SSFriend
    {

        // Datastructure containg the result of a request to get all possible friends, or search for a friend
        public delegate void FriendsCallback(bool aSuccess, string anError, List<SSFriend> aFriends);

        // Datastructure containg the result of a request to add/delete a single friend
        public delegate void FriendCallback(bool aSuccess, string anError, SSFriend aMatch);

        public SSFriend(Friend aFriend)
        {
            this.HydraFriend = aFriend;
        }

        /// <summary>
        /// Set only by the constructor; the properties read through it, so a null friend throws
        /// when they are accessed.
        /// </summary>
        internal Friend HydraFriend { get; private set; }

        public string AccountId
        {
            get { return this.HydraFriend.AccountId; }
        }

        public string UserName
        {
            get { return this.HydraFriend.Identity.UserName; }
        }

        /// <summary>
        /// Add a friend
        /// </summary>
        /// <param name="aUserName"></param>
        /// <param name="aCallback"></param>
        public static void AddFriendByUserName(string aUserName, SSFriend.FriendCallback aCallback)
        {
            Client client = Client.Instance;

            client.MyAccount.AddFriendByUsername(aUserName, delegate(Request req)
            {
                if (req.HasError())
                {
                    // Both outcomes pass null as the friend; only the flag and the error text
                    // carry the result.
                    aCallback(false, req.ErrorMessage, null);
                }
                else
                {
                    aCallback(true, null, null);
                }
            });
        }

        /// <summary>
        /// Delete a specific friend by username.
        /// </summary>
        /// <param name="anAccountID"></param>
        /// <param name="aCallback"></param>
        public static void DeleteFriend(string anAccountID, SSFriend.FriendCallback aCallback)
        {
            Client client = Client.Instance;

            if (!client.IsInitialized)
            {
                // The callback is never invoked on this path.
                return;
            }

            List<Friend> friends = client.MyAccount.GetFriends();
            foreach (Friend friendCursor in friends)
            {
                // Despite the parameter name, the value is compared with the friend's user name
                // using case-sensitive string Equals, so "bob" matches "bob" but not "Bob". The
                // matching friend's AccountId is what RemoveFriend receives.
                if (anAccountID.Equals(friendCursor.Identity.UserName))
                {
                    string playerNumber = friendCursor.AccountId;

                    client.MyAccount.RemoveFriend(playerNumber, delegate(Request req)
                    {
                        if (req.HasError())
                        {
                            aCallback(false, req.ErrorMessage, null);
                        }
                        else
                        {
                            aCallback(true, null, null);
                        }
                    });
                    // Returning after the first match removes only one friend and keeps "Friend
                    // not found" from also being reported.
                    return;
                }
            }
            // Reached when no user name matched, including when the friend list is empty.
            aCallback(false, "Friend not found", null);
        }

        /// <summary>
        /// Gets all friends for player.
        /// </summary>
        /// <param name="aCallback">A callback.</param>
        public static void AllFriends(SSFriend.FriendsCallback aCallback)
        {
            Client client = Client.Instance;

            if (!client.IsInitialized)
            {
                return;
            }

            client.MyAccount.LoadFriends(delegate(Request req)
            {
                if (req.HasError())
                {
                    aCallback(false, req.ErrorMessage, null);
                }
                else
                {
                    List<SSFriend> resultFriends = new List<SSFriend>();

                    // The friend list is read inside the LoadFriends callback, only after the load
                    // finished without error, and each entry is wrapped in a new SSFriend.
                    List<Friend> friends = client.MyAccount.GetFriends();
                    foreach (Friend friendCursor in friends)
                    {
                        resultFriends.Add(new SSFriend(friendCursor));
                    }
                    aCallback(true, null, resultFriends);
                }
            });
        }
    }
}
