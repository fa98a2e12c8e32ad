/*
 * Base pickup: subclasses set _type in their constructor and override ApplyEffect. Start records
 * the spawn point and picks a landing target, and Update then animates the item there using _timer
 * from 0 to 1. A parachute drop moves linearly to ground level at y 0. A tank-destruction drop
 * bounces its height along _heightCurve and then settles at its spawn position. In both cases the
 * highlight is shown on arrival. When the item is destroyed outside of quitting, it spawns the
 * pickup feedback object.
 */
using UnityEngine;

public abstract partial class Item : MonoBehaviour
{
    [SerializeField]
    private GameObject _spawnerObject;
    [SerializeField]
    private GameObject _pickedUpFeedback;
    [SerializeField]
    private GameObject _highlightEffect;
    [SerializeField]
    private AnimationCurve _heightCurve;
    protected ItemType _type;
    /// <summary>
    /// Only stored here; this code never reads or changes it.
    /// </summary>
    private bool _collided = false;
    public bool Collided
    {
        get { return _collided; }
        set { _collided = value; }
    }

    public Vector3 Offset
    {
        get { return _offset; }
    }

    public ItemType Type
    {
        get { return _type; }
    }

    public enum SpawnType
    {
        ParachuteDrop,
        TankDestructionDrop
    }
    [SerializeField]
    private SpawnType _spawnType;

    public SpawnType SpawnMethod
    {
        get { return _spawnType; }
        set { _spawnType = value; }
    }

    private Vector3 _spawnPosition;
    public Vector3 SpawnPosition
    {
        get { return _spawnPosition; }
        set { _spawnPosition = value; }
    }

    private Vector3 _spawnDirection;
    public Vector3 SpawnDirection
    {
        get { return _spawnDirection; }
        set { _spawnDirection = value; }
    }

    public enum ItemType
    {
        FixPackItem = 0,
        SoftCurrencyItem = 1,
        HardCurrencyItem = 2,
        DamagePowerUpItem = 3,
        FireRatePowerUpItem = 4,
        ScoreItem = 5,
        GasItem = 6,
        None
    }

    public virtual void ApplyEffect(TankController tank)
    {
    }

    /// <summary>
    /// Set when the application quits, so the OnDestroy calls during shutdown do not create
    /// feedback objects.
    /// </summary>
    private bool _isQuiting = false;
    void OnApplicationQuit()
    {
        _isQuiting = true;
    }

    private void OnDestroy()
    {
        if (!_isQuiting)
        {
            // Show SpawnObject explosion
            GameObject feedback = UnityEngine.Object.Instantiate(_pickedUpFeedback);
            // Feedback is placed at the item's x and z, at y 0.01, just above the ground.
            feedback.transform.position = new Vector3(transform.position.x, 0.01f, transform.position.z);
        }
    }

    public void ShowHighlightEffect(bool show)
    {
        _highlightEffect.SetActive(show);
    }

    // use this for initialization
    void Start ()
    {
        _spawnPosition = transform.position;
        if(_spawnType == SpawnType.TankDestructionDrop)
        {
            // The item's facing is stored as the drop direction before its rotation is zeroed.
            _spawnDirection = transform.forward;
            transform.eulerAngles = Vector3.zero;
            _spawnerObject.SetActive(false);

            // A tank-destruction drop settles back where it spawned, and _timer starts at its
            // default of 0.
            _finalPos = _spawnPosition;
        }
        else
        {
            _finalPos = new Vector3(transform.position.x, 0, transform.position.z);            
            // The parachute timer starts partway along the fall, for example with Offset.y 50 and
            // y 30 it starts at 0.2; a value of 1 or more means the item lands at once.
            _timer = ((Offset.y - transform.position.y) / (100));
            if(_timer >= 1 && _spawnType == SpawnType.ParachuteDrop)
            {
                _spawnerObject.SetActive(false);
                ShowHighlightEffect(true);
                transform.position = _finalPos;
            }
        }
        ShowHighlightEffect(false);
    }

    private float _timer;
    private Vector3 _finalPos;

    void Update ()
    {
	    switch (_spawnType)
        {
            case SpawnType.ParachuteDrop:
                if (_timer < 1)
                {
                    // At 0.15 per second, a fall from timer 0 takes about 6.7 seconds.
                    _timer += (Time.deltaTime * 0.15f);
                    transform.position = Vector3.Lerp(_spawnPosition, _finalPos, _timer);
                    if(_timer >= 1)
                    {
                        _spawnerObject.SetActive(false);
                        ShowHighlightEffect(true);
                        transform.position = _finalPos;
                    }
                }
                break;
            case SpawnType.TankDestructionDrop:
                if (_timer < 1)
                {
                    // At 2 per second, the bounce takes 0.5 s, and _heightCurve is sampled over 0
                    // to 1 for the height.
                    _timer += (Time.deltaTime * 2f);
                    transform.position = new Vector3(transform.position.x, _heightCurve.Evaluate(_timer), transform.position.z);
                    if (_timer >= 1)
                    {
                        ShowHighlightEffect(true);
                        // Snapping to _finalPos removes any leftover height from the curve's final
                        // sample.
                        transform.position = _finalPos;
                    }
                }
                break;
        }
	}
}
