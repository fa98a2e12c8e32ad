/*
 * Fills a chest reward panel from a ChestData: title, soft and hard currency ranges, card count, a
 * 2D thumbnail and a 3D chest model spawned under an anchor. Setup can be called again and again.
 * The one spawned model belongs to this component, which shows, hides and destroys it along with
 * itself.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClanWarChestDetails : MonoBehaviour
{
    [SerializeField]
    private Text _name;

    [SerializeField]
    private Text _softCurrencyAmount;

    [SerializeField]
    private Text _hardCurrencyAmount;

    [SerializeField]
    private Text _cardsAmount;

    [SerializeField]
    private Transform _chestPosition;

    [SerializeField]
    private Image _chestThumbnail;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _powerups;

    /// <summary>
    /// The 3D model spawned by Setup, or null. Only one exists at a time because Setup destroys the
    /// previous one first.
    /// </summary>
    private GameObject _3dChest;

    public void Setup(ChestData chest, long warLevel)
    {
        // Each UI reference is optional, and a missing one is skipped. The title is a format
        // string whose {0} gets the war level padded to two digits, e.g. level 7 becomes "07".
        if (_name)
        {
            _name.text = string.Format(chest.Title, warLevel.ToString("00"));
        }

        if(_softCurrencyAmount)
        {
            // Shown as a range, e.g. Min 100 and Max 250 gives "100 - 250".
            _softCurrencyAmount.text = chest.SoftReward.Min.ToString() + " - " + chest.SoftReward.Max.ToString();
        }

        if (_hardCurrencyAmount)
        {
            _hardCurrencyAmount.text = chest.HardReward.Min.ToString() + " - " + chest.HardReward.Max.ToString();
        }

        if(_cardsAmount)
        {
            _cardsAmount.text = _powerups.GetLocalized(chest.NCards.ToString());
        }

        // Removing the previous model keeps repeated Setup calls from stacking chests under the
        // anchor.
        if (_3dChest != null)
        {
            Destroy(_3dChest);
        }

        if (_chestPosition)
        {
            _3dChest = GameObject.Instantiate(chest.Thumbnail3D, _chestPosition.position, _chestPosition.rotation);
            // Parenting to the anchor makes the model follow that transform's position and
            // hierarchy.
            _3dChest.transform.SetParent(_chestPosition);

            SkinnedMeshRenderer[] renderers = _3dChest.GetComponentsInChildren<SkinnedMeshRenderer>();

            foreach(SkinnedMeshRenderer renderer in renderers)
            {
                renderer.receiveShadows = false;
            }
        }

        if(_chestThumbnail)
        {
            _chestThumbnail.sprite = chest.Thumbnail;
        }
    }

    public void SetAmount(int amount)
    {
        if(_name)
        {
            // Prepends a count to the title already shown, e.g. 3 and "CHEST 05" give "3X CHEST
            // 05". It reads the existing text, so it must run after Setup.
            _name.text = amount.ToString() + "X " + _name.text;
        }
    }

    /// <summary>
    /// The model is a separate object, so it is toggled here to match this component's enabled
    /// state.
    /// </summary>
    private void OnDisable()
    {
        if (_3dChest != null)
        {
            _3dChest.SetActive(false);
        }
    }

    private void OnEnable()
    {
        if (_3dChest != null)
        {
            _3dChest.SetActive(true);
        }
    }

    void OnDestroy()
    {
        if (_3dChest != null)
        {
            Destroy(_3dChest);
            _3dChest = null;
        }
    }

    // Use this for initialization
    void Start()
    {
        if (_3dChest != null)
        {
            _3dChest.SetActive(true);
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
