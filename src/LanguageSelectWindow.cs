/*
 * Builds a list of language rows from a prefab and forwards the chosen language to an event wired
 * in the inspector. FillLanguages creates one row per language and subscribes to each row's click.
 * Selected passes the row's data to _flagSelected. Reset only fires the cancel event.
 */
using GameScreen;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class LanguageSelectEvent : UnityEvent<OptionsWindow.Language>
{
}

public class LanguageSelectWindow : Window
{
    [SerializeField]
    private LanguageSelectEvent _flagSelected;

    [SerializeField]
    private UnityEvent _cancelSelection;

    [SerializeField]
    private Transform _content;

    [SerializeField]
    private GameObject _listItem;

    #region Public API

    public override void Show()
    {
        base.Show();
    }

    public void Reset()
    {
        _cancelSelection.Invoke();
    }

    /// <summary>
    /// Rows are appended under _content and existing ones are never removed, so calling this twice
    /// duplicates the list.
    /// </summary>
    public void FillLanguages(List<OptionsWindow.Language> languages)
    {
        foreach (OptionsWindow.Language language in languages)
        {
            GameObject obj = InstantiateListItem(_listItem, _content);

            LanguageListItem listItem = obj.GetComponent<LanguageListItem>();
            listItem.Setup(language);
            listItem.EventItemSelected += Selected;
        }
    }

    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject itemObj = Instantiate(item);

        // The clone is activated in case the template prefab is kept inactive.
        itemObj.SetActive(true);
        itemObj.transform.SetParent(parent);
        // SetParent keeps world position and scale by default, so local position and scale are
        // reset to align the row with its parent.
        itemObj.transform.localPosition = Vector3.zero;
        itemObj.transform.localScale = Vector3.one;

        return itemObj;
    }

    #endregion

    #region Private API

    private void Selected(LanguageListItem itemList)
    {
        _flagSelected.Invoke(itemList.LanguageData);
    }

    #endregion
}
