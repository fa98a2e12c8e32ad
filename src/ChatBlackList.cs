using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Filters chat text: each word of the black list (Resources/ChatBlackList, one word a line) is
/// replaced by asterisks of the same length, whatever its case.
/// </summary>
public class ChatBlackList
{
	private readonly List<Regex> _words = new List<Regex>();

	public ChatBlackList()
	{
		TextAsset list = Resources.Load<TextAsset>("ChatBlackList");
		if (list == null)
		{
			return;
		}
		foreach (string line in list.text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string word = line.Trim();
			if (word.Length > 0)
			{
				_words.Add(new Regex(@"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase));
			}
		}
	}

	public string Filter(string text)
	{
		foreach (Regex word in _words)
		{
			text = word.Replace(text, m => new string('*', m.Length));
		}
		return text;
	}
}
