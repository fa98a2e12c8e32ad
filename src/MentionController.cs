/*
 * Builds mention data for chat from the local player's clan. Both dictionary methods pick their
 * source the same way: the real clan roster when the profile has a clan, otherwise six generated
 * placeholder entries. They then key each name by its public id string. MockMention supplies the
 * placeholder entries through the Mentionable interface, the same way clan members do.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public static class MentionController {

    /// <summary>
    /// Returns null, not an empty list, for null or empty input; otherwise returns a new list
    /// holding the same ids.
    /// </summary>
    public static List<UniqueId> GetMentionsList(ICollection<UniqueId> mentions)
    {
        if (mentions == null || mentions.Count() <= 0)
        {
            return null;
        }
        return mentions.ToList();
    }

	/// <summary>
	/// Returns null when the chosen list is empty, unlike GetClanMemberMentionablesDictionary,
	/// which returns an empty dictionary in that case.
	/// </summary>
	public static IDictionary<string, string> GetClanMemberMentionablesStringDictionary()
	{		
        IList<Mentionable> lst = null;
        if(App.UserProfile != null
            && App.UserProfile.PlayerClan != null
            && App.UserProfile.PlayerClan.Clan != null)
        {
            lst = GetClanMemberMentionablesList();
        }
        else
        {
            lst = GetMockedList();
        }

        Dictionary<string, string> result = null;
        if (lst != null
            && lst.Count > 0)
        {
            result = new Dictionary<string, string>(lst.Count);
            foreach (Mentionable mention in lst)
            {
                // Uses the indexer, so a repeated public id keeps the name of the last entry
                // instead of throwing.
                result[mention.PublicId.ToString()] = mention.Name;
            }
        }
        return result;
	}

    public static IDictionary<string, object> GetClanMemberMentionablesDictionary()
    {
        IList<Mentionable> lst = null;
        if (App.UserProfile != null
            && App.UserProfile.PlayerClan != null
            && App.UserProfile.PlayerClan.Clan != null)
        {
            lst = GetClanMemberMentionablesList();
        }
        else
        {
            lst = GetMockedList();
        }

        // Starts as an empty dictionary so that callers get an empty map rather than null when
        // there is nothing to mention.
        Dictionary<string, object> result = new Dictionary<string, object>();
        if (lst != null
            && lst.Count > 0)
        {
            result = new Dictionary<string, object>(lst.Count);
            foreach (Mentionable mention in lst)
            {
                result[mention.PublicId.ToString()] = mention.Name;
            }
        }
        return result;
    }

    /// <summary>
    /// Needs the profile, clan and clan data to be non-null. The owner is built as a Member from
    /// the clan's owner fields and placed first, ahead of the members. The local player is then
    /// filtered out, so the owner drops out too when the local player is the owner.
    /// </summary>
    private static IList<Mentionable> GetClanMemberMentionablesList()
    {
        PlayerClanData.PlayerClan.Member owner = new PlayerClanData.PlayerClan.Member();
        owner.name = App.UserProfile.PlayerClan.Clan.ownerName;
        owner.publicId = App.UserProfile.PlayerClan.Clan.ownerPublicID;
        
        List<Mentionable> result = new List<Mentionable>();
        result.Add(owner);
        
        if (App.UserProfile.PlayerClan.Clan.members != null)
        {
            result.AddRange(App.UserProfile.PlayerClan.Clan.members.ToArray());
        }

        return result.Where(x => x.PublicId != App.UserProfile.PublicId).ToList();
    }

    /// <summary>
    /// The six entries all share the name "Rookie". Each one gets a freshly generated id, so the
    /// keys differ on every call.
    /// </summary>
    private static IList<Mentionable> GetMockedList()
    {
        List<Mentionable> mock = new List<Mentionable>();
        for(int i = 0; i < 6; ++i)
        {
            MockMention mm = new MockMention();
            mm.publicId = UniqueId.Generate();
            mm.nickname = "Rookie";
            mock.Add(mm); 
        }
        return mock;
    }

    private class MockMention : Mentionable 
    {
      public UniqueId publicId;
      public string nickname;

      public UniqueId PublicId
      {
          get
          {
              return publicId;
          }
      }

      public string Name
      {
          get
          {
              return nickname;
          }
      }
    }
}
