using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static partial class Utils
{
    public static void ClearLog()
    {
    }

    /// <summary>
    /// XORs each ASCII byte with the key, so a second call with the same key gives back the text.
    /// This holds for ASCII text and keys below 128, since ASCII encoding turns other characters
    /// and bytes into '?'.
    /// </summary>
    public static string EncryptDecrypt(string text, byte key)
    {
        byte[] inBytes = ASCIIEncoding.ASCII.GetBytes(text);
        
        for (int i = 0; i < inBytes.Length; i ++)
        {
            inBytes[i] = (byte)(inBytes[i] ^ key);
        }
        
        return ASCIIEncoding.ASCII.GetString(inBytes);
    }

    /// <summary>
    /// Hashes the ASCII bytes of data and returns the 16-byte digest as 32 lowercase hex
    /// characters.
    /// </summary>
    public static string CalculateMD5Hash(string data)
    {
        MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
        
        byte[] dataBytes = ASCIIEncoding.ASCII.GetBytes(data);
        
        byte[] shaBytes = md5Provider.ComputeHash(dataBytes);
        
        StringBuilder sBuilder = new StringBuilder();
        
        for (int i = 0; i < shaBytes.Length; i++)
        {
            sBuilder.Append(shaBytes[i].ToString("X2"));
        }
        
        return sBuilder.ToString().ToLower();
    }

    /// <summary>
    /// Uses whole minutes and leftover whole seconds, with fractions dropped: 125.7 gives "2:05",
    /// and 42.9 gives "42" with no minutes part.
    /// </summary>
    public static string ConvertToTimer(float time)
    {
        int minutes = (int)(time/60);
        int seconds = ((int)time % 60);

        if (minutes > 0)
        {
            return minutes.ToString() + ":" + seconds.ToString("D2");
        }

        return seconds.ToString();
    }

    public static string FormatBytes(long downloaded, long toDownload)
    {
        if (downloaded < 0 || toDownload < 0)
            return string.Empty;

        if (toDownload < 512)
        {
            return $"{downloaded} / {toDownload} B";
        }
        if (toDownload < 512 * 1024)
        {
            return string.Format("{0:0.00} / {1:0.0} KB", downloaded/1024d, toDownload/1024d);
        }
        // For MB and GB, the values are first divided by 1024 in whole numbers: 5,000,000 bytes
        // becomes 4882 KB, shown as 4.77 MB.
        downloaded /= 1024;
        toDownload /= 1024;
        if (toDownload < 512 * 1024)
        {
            return string.Format("{0:0.00} / {1:0.00} MB", downloaded/1024d, toDownload/1024d);
        }
        downloaded /= 1024;
        toDownload /= 1024;
        return string.Format("{0:0.00} / {1:0.00} GB", downloaded/1024d, toDownload/1024d);
    }

    /// <summary>
    /// Keys HMAC-SHA1 with the UTF-8 bytes of key, hashes the UTF-8 bytes of data and returns 40
    /// lowercase hex characters.
    /// </summary>
    public static string CalculateHMACSHA1Hash(string data, string key) 
    {
        SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
        
        provider.Initialize();

        HMACSHA1 myhmacsha1 = new HMACSHA1(UTF8Encoding.UTF8.GetBytes(key));

        byte[] dataBytes = UTF8Encoding.UTF8.GetBytes(data);
        
        byte[] shaBytes = myhmacsha1.ComputeHash(dataBytes);

        StringBuilder sBuilder = new StringBuilder();

        for (int i = 0; i < shaBytes.Length; i++)
        {
            sBuilder.Append(shaBytes[i].ToString("X2"));
        }
        
        return sBuilder.ToString().ToLower();
    }

    //https://stackoverflow.com/questions/11409837/c-sharp-how-to-import-2048-bit-rsa-private-key-from-der-file-either-by-openssl
    static RSAParameters GetRsaParameters_2048_Bit_PKCS1_v1_5(byte[] publicKey) 
    { 
        // Reads a fixed layout: 256 modulus bytes, then a 3-byte exponent two bytes past the
        // modulus at offset 291. The key must therefore hold at least 294 bytes, or indexing
        // throws.
        RSAParameters RSAKeyInfo = new RSAParameters(); 
        int index = 33; //start of the modulus 
        int Modulus_Length = 256;
        int index2 = index + Modulus_Length + 2; 
        int exponentLength = 3; 
        byte[] Modulus_Bytes = new byte[Modulus_Length]; 
        for (int iter = 0; iter < Modulus_Length; iter++) { 
            Modulus_Bytes[iter] = publicKey[iter + index]; 
        } 
        byte[] Exponent_Bytes = new byte[exponentLength]; 
        for (int iter = 0; iter < exponentLength; iter++) { 
            Exponent_Bytes[iter] = publicKey[iter + index2]; 
        } 
        RSAKeyInfo.Modulus = Modulus_Bytes; 
        RSAKeyInfo.Exponent = Exponent_Bytes; 
        return RSAKeyInfo; 
    }
    
    //https://stackoverflow.com/questions/8617075/platforms-and-languages-for-a-converting-public-key-string-into-a-rsa-public-key
    public static bool VerifyPKCSSignature(string data, string signature, string key)
    {
        // Hashes the UTF-8 bytes of data with SHA-1 and checks the Base64 signature against that
        // hash with PKCS#1 v1.5. Invalid Base64 in key or signature throws FormatException instead
        // of returning false.
        var sha = System.Security.Cryptography.SHA1.Create();

        var computedHash = sha.ComputeHash(UTF8Encoding.UTF8.GetBytes(data));
        
        var rsaParameters = GetRsaParameters_2048_Bit_PKCS1_v1_5(Convert.FromBase64String(key));
        
        RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider(2048);
        
        RSAalg.ImportParameters(rsaParameters);
        
        RSAPKCS1SignatureDeformatter deFormatter = new RSAPKCS1SignatureDeformatter(RSAalg);
        
        deFormatter.SetHashAlgorithm ("SHA1");
        
        if (deFormatter.VerifySignature (computedHash, Convert.FromBase64String(signature))) 
        {
            return true;
        } 
        else 
        {
            return false;
        }
    }
    
    /// <summary>
    /// Maps both null and "" to null, so callers test one case or use ??.
    /// </summary>
    public static string NullIfEmpty(this string x) 
    {
        return string.IsNullOrEmpty(x) ? null : x;
    }
    
    /// <summary>
    /// The Conditional attribute compiles calls and their argument evaluation away unless
    /// UNITY_EDITOR is defined. Draws three axis-aligned lines of length size that cross at
    /// position.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    public static void DrawCross(Vector3 position, float size, Color color, float duration)
    {
        Debug.DrawLine(position-Vector3.right*size/2,position+Vector3.right*size/2, color, duration);
        Debug.DrawLine(position-Vector3.up*size/2,position+Vector3.up*size/2, color, duration);
        Debug.DrawLine(position-Vector3.forward*size/2,position+Vector3.forward*size/2, color, duration);   
    }
    
    /// <summary>
    /// The mean of three uniform draws stays within min..max but clusters near the middle, giving a
    /// rough bell shape.
    /// </summary>
    public static float NormalRandomRange(float min, float max)
    {
        return (Random.Range(min, max) + Random.Range(min, max) + Random.Range(min, max)) / 3f;
    }

    /// <summary>
    /// Returns a new list holding list1, then each list2 item whose hash code matches none in
    /// list1. Matching is by hash code alone, duplicates inside list2 all stay, and a null item
    /// throws when its hash is asked for.
    /// </summary>
    public static List<T> Union<T>(List<T> list1, List<T> list2)
    {
        List<T> newList = new List<T>(list1);
        
        foreach (T item in list2)
        {
            bool canAdd = false;
            foreach (T registeredItem in list1)
            {
                if (registeredItem.GetHashCode() == item.GetHashCode())
                    canAdd = true;
            }

            if (canAdd == false)
            {
                newList.Add(item);
            }            
        }
        
        return newList;
    }

    /// <summary>
    /// Copies the first list and appends the rest in order, leaving the inputs unchanged. With no
    /// lists it returns null, and a null list throws.
    /// </summary>
    public static List<T> ConcatLists<T>(params List<T>[] lists)
    {
        List<T> newList = null;
        
        foreach (var list in lists)
        {
            if (newList == null)
            {
                newList = new List<T>(list);
            }
            else
            {
                newList.AddRange(list);
            }
        }
        
        return newList;
    }

    /// <summary>
    /// A null argument counts as absent, so the other one is returned. The result is null only when
    /// both are null.
    /// </summary>
    public static float? NullableMin(float? a, float? b)
    {
        if (a == null)
            return b;
        if (b == null)
            return a;
        return Mathf.Min(a.Value, b.Value);
    }

    public static float? NullableMax(float? a, float? b)
    {
        if (a == null)
            return b;
        if (b == null)
            return a;
        return Mathf.Max(a.Value, b.Value);
    }

    //https://stackoverflow.com/questions/273313/randomize-a-listt
    public static void RandomizeItems<T>(this IList<T> list)
    {
        // Fisher–Yates shuffle in place from the end. Random.Range with int bounds excludes its
        // maximum, so count + 1 lets position count keep its own item, and every order is equally
        // likely.
        var count = list.Count;
        while (count > 1)
        {
            count--;
            var i = Random.Range(0, count + 1);
            var value = list[i];
            list[i] = list[count];
            list[count] = value;
        }
    }
    
    /// <summary>
    /// Measures real time since startup, so Time.timeScale doesn't stretch it. It checks once per
    /// frame and ends without yielding when seconds is zero or less.
    /// </summary>
    public static IEnumerator WaitForSecondsNoTimeScale(float seconds)
    {
         var time = Time.realtimeSinceStartup; 

         while(Time.realtimeSinceStartup - time < seconds) 
         {
             yield return null;
         }
    }
       
    /// <summary>
    /// Counts fixed steps instead of reading a clock. Time is added before each yield, so seconds
    /// 0.05 with a 0.02 step waits three fixed updates.
    /// </summary>
    public static IEnumerator WaitForSecondsFixed(float seconds)
    {
        var time = 0f;

        while(time < seconds) 
        {
            time += Time.fixedDeltaTime;
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>
    /// breakCheck runs before every step, so it can end the wait even before the first one.
    /// </summary>
    public static IEnumerator WaitForSecondsFixed(float seconds, Func<bool> breakCheck)
    {
        var time = 0f;

        while(time < seconds) 
        {
            if (breakCheck())
                yield break;
            time += Time.fixedDeltaTime;
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>
    /// Looks for the object tagged with the type's own name, so component Foo uses tag "Foo".
    /// Returns its T, or null when there is no such object or component.
    /// </summary>
    public static T FindTypeTag<T>() where T : MonoBehaviour
    {
        var tagObject = GameObject.FindWithTag(typeof(T).Name);
        
        if(tagObject == null || !tagObject)
        {
            return null;
        }

        return tagObject.GetComponent<T>();
    }

    public static T GetComponentUpwards<T>(this GameObject go) where T : Component
    {
        return GetComponentUpwards<T>(go.transform);
    }

    /// <summary>
    /// Checks the component's own object first, then each parent up to the root, and returns the
    /// nearest T or null.
    /// </summary>
    public static T GetComponentUpwards<T>(this Component component) where T : Component
    {
        var transform = component.transform;
        var result = default(T);
        while (transform != null)
        {
            result = transform.GetComponent<T>();

            // Unity's truth test treats a missing component as absent.
            if (result)
                return result;
            transform = transform.parent;
        }

        return null;
    }
    
    [Serializable]
    public partial class ParticleFX
    {
        [SerializeField]
        private ParticleSystem _particleFX;

        [SerializeField]
        private float _repeatMinTime;

        [SerializeField]
        private float _timeToDestroy;

        private float _time;

        /// <summary>
        /// Spawns only once _repeatMinTime seconds of level time have passed since the last spawn.
        /// _time starts at 0, so the first call must also come that long after the level loaded.
        /// Otherwise returns null.
        /// </summary>
        public GameObject showEffect(IUnityObjectManager manager, Vector3 target)
        {
            if (Time.timeSinceLevelLoad >= _time + _repeatMinTime)
            {
                var effectCopy = manager.Instantiate(_particleFX.gameObject, target + _particleOffset, Quaternion.Euler(_particleRotation)) as GameObject;
                manager.Destroy(effectCopy, _timeToDestroy);
                _time = Time.timeSinceLevelLoad;
                return effectCopy;
            }
            return null;
        }

        public GameObject Prefab
        {
            get { return _particleFX.gameObject; }
        }
    }

    [Serializable]
    public struct LimitedTimeOffer {
        
        [SerializeField]
        private string _startDate;
        [SerializeField]
        private string _endDate;

        public string StartDateStr { 
            get {
                return _startDate;
            }
            set {
                _startDate = value;
            }
        }

        public string EndDateStr {
            get {
                return _endDate;
            }
            set {
                _endDate = value;
            }
        }

        /// <summary>
        /// DateTime.Parse uses the current culture. A null or unparsable string is caught and gives
        /// null, and parsing is redone on every read.
        /// </summary>
        private DateTime? StartDate {
            get {
                try {
                    return DateTime.Parse(_startDate);
                } catch (Exception) {
                    return null;
                }
            }
        }

        private DateTime? EndDate {
            get {
                try {
                    return DateTime.Parse(_endDate);
                } catch (Exception) {
                    return null;
                }
            }
        }

        /// <summary>
        /// Measured from the local clock and negative once the end has passed. Zero unless both
        /// dates parse.
        /// </summary>
        public TimeSpan RemainingTime {
            get {
                if (IsLimitedTimeOffer) {
                    return EndDate.Value - DateTime.Now;
                } else {
                    return TimeSpan.Zero;
                }
            }
        }

        public bool IsLimitedTimeOffer {
            get {
                return StartDate != null && EndDate != null;
            }
        }

        /// <summary>
        /// An offer without both dates is always valid. Otherwise the local time must lie strictly
        /// between start and end.
        /// </summary>
        public bool IsValid {
            get {
                return !IsLimitedTimeOffer || (DateTime.Now.Ticks > StartDate.Value.Ticks && DateTime.Now.Ticks < EndDate.Value.Ticks);
            }
        }
    }

    [Serializable]
    public struct TimeSpanWrapper
    {
        [SerializeField]
        private int _days;
        [SerializeField]
        private int _hours;
        [SerializeField]
        private int _minutes;
        [SerializeField]
        private int _seconds;
        [SerializeField]
        private int _milliseconds;

        /// <summary>
        /// Ticks below a millisecond are dropped. For a negative span every component is negative,
        /// so the rebuilt span sums to the same value.
        /// </summary>
        public TimeSpanWrapper(TimeSpan span)
        {
            _days = span.Days;
            _hours = span.Hours;
            _minutes = span.Minutes;
            _seconds = span.Seconds;
            _milliseconds = span.Milliseconds;
        }

        TimeSpan ToTimeSpan()
        {
            return new TimeSpan(_days, _hours, _minutes, _seconds, _milliseconds);
        }

        /// <summary>
        /// The two implicit conversions let a serializable field be assigned to and from TimeSpan
        /// directly.
        /// </summary>
        public static implicit operator TimeSpan(TimeSpanWrapper wrapper)
        {
            return wrapper.ToTimeSpan();
        }

        public static implicit operator TimeSpanWrapper(TimeSpan span)
        {
            return new TimeSpanWrapper(span);
        }
    }

    [Serializable]
    public class DateTimeWrapper
    {
        [SerializeField]
        private int _year;

        [SerializeField]
        private int _month;

        [SerializeField]
        private int _day;

        [SerializeField]
        private int _hour;

        [SerializeField]
        private int _minute;

        [SerializeField]
        private int _second;

        [SerializeField]
        private int _millisecond;

        [SerializeField]
        private DateTimeKind _kind;

        public DateTimeWrapper()
        {
        }

        /// <summary>
        /// The fields must form a valid date, or the DateTime constructor throws.
        /// </summary>
        DateTime ToDateTime()
        {
            return new DateTime(_year, _month, _day, _hour, _minute, _second, _millisecond);
        }


        public static implicit operator DateTime(DateTimeWrapper wrapper)
        {
            return wrapper.ToDateTime();
        }
    }

    [Serializable]
    public class Range
    {
        public float Min;
        public float Max;

        public Range(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public float RandomValue => Random.Range(Min, Max);
        /// <summary>
        /// Truncates both bounds and excludes Max: Min 1.7 and Max 4.2 give 1, 2 or 3.
        /// </summary>
        public int RandomInt => Random.Range((int) Min, (int) Max);
        public bool IsZero => Min == 0 && Max == 0;
    }

    public static void ResetLocal(this Transform value)
    {
        value.localPosition = Vector3.zero;
        value.localRotation = Quaternion.identity;
        value.localScale = Vector3.one;
    }
    
    /// <summary>
    /// The vector is taken by reference, so Set changes the caller's variable.
    /// </summary>
    public static void SetX(this ref Vector3 vector, float value){vector.Set(value,vector.y,vector.z);}
    public static void SetY(this ref Vector3 vector, float value){vector.Set(vector.x,value,vector.z);}
    public static void SetZ(this ref Vector3 vector, float value){vector.Set(vector.x,vector.y,value);}

    public static void AddX(this ref Vector3 vector, float value){vector.Set(vector.x+value,vector.y,vector.z);}
    public static void AddY(this ref Vector3 vector, float value){vector.Set(vector.x,vector.y+value,vector.z);}
    public static void AddZ(this ref Vector3 vector, float value){vector.Set(vector.x,vector.y,vector.z+value);}

    public static void SetX(this ref Vector2 vector, float value){vector.Set(value,vector.y);}
    public static void SetY(this ref Vector2 vector, float value){ vector.Set(vector.x,value);}

    public static void AddX(this ref Vector2 vector, float value){vector.Set(vector.x+value,vector.y);}
    public static void AddY(this ref Vector2 vector, float value){vector.Set(vector.x,vector.y+value);}

    /// <summary>
    /// Scales the whole vector so any component above the target's is brought down to it, keeping
    /// proportions. Checks run x, y, z in order on the already scaled vector, and zero components
    /// are skipped: (4, 2, 1) against (2, 2, 2) becomes (2, 1, 0.5).
    /// </summary>
    public static Vector3 ResizeToFit(this Vector3 value, Vector3 target)
    {
        for (int i = 0; i < 3; i++)
        {
            if (target[i] != 0 && value[i] != 0 && value[i] > target[i])
            {
                value *= target[i]/value[i];
            }
        }
        return value;
    }

    /// <summary>
    /// Keeps the x scale and sets y from the texture's aspect: a 200 by 100 texture with x scale 1
    /// gets y scale 0.5.
    /// </summary>
    public static void MainTextureKeepWidth(this RawImage value, Texture texture)
    {
        value.texture = texture;
        value.transform.localScale = new Vector3(value.transform.localScale.x, ((float) texture.height)*value.transform.localScale.x/((float) texture.width), value.transform.localScale.z);
    }

    /// <summary>
    /// Keeps y and sets x to y * width / height.
    /// </summary>
    public static void MainTextureKeekHeight(this RawImage value, Texture texture)
    {
        value.texture = texture;
        value.transform.localScale = new Vector3(((float) texture.width) * value.transform.localScale.y / ((float) texture.height), value.transform.localScale.y, value.transform.localScale.z);
    }

    /// <summary>
    /// A mask of 0 means every layer. With no matching renderer, an empty box at the origin is
    /// returned.
    /// </summary>
    public static Bounds GetBounds(this GameObject value, LayerMask layermask = default (LayerMask))
    {
        var bounds = new Bounds();
        var hasBounds = false;

        if(value.GetComponent<Renderer>() != null)
        {
            if (layermask.value == 0 || ContainsLayer(layermask, value.layer))
            {
                bounds = value.GetComponent<Renderer>().bounds;
                hasBounds = true;
            }
        }

        // GetComponentsInChildren also returns the object's own renderer, so that renderer is met
        // twice, which leaves the box unchanged. Inactive children are skipped.
        foreach(var childRenderer in value.GetComponentsInChildren<Renderer>())
        {
            if (layermask.value == 0 || ContainsLayer(layermask, childRenderer.gameObject.layer))
            {
                if (hasBounds)
                    bounds.Encapsulate(childRenderer.bounds);
                else
                    bounds = childRenderer.bounds;
                hasBounds = true;
            }
        }

        // Renderer bounds are already in world space, so they are returned as they are.
        return bounds;
    }

    /// <summary>
    /// True when the layer's bit is already set, since OR-ing it in then leaves the mask unchanged:
    /// mask 0b0101 holds layer 2 but not layer 1.
    /// </summary>
    public static bool ContainsLayer(this LayerMask layermask, int layer)
    {
        return layermask == (layermask | (1 << layer));
    }

    /// <summary>
    /// Unit suffixes shared by every time-span formatter below.
    /// </summary>
    static string day = "d";
    static string hour = "h";
    static string minute = "m";
    static string second = "s";

    /// <summary>
    /// Overwrites all four suffixes with each key's localized text, and later formatter calls use
    /// it.
    /// </summary>
    public static void SetupTimeLocalization(LocalizationKey day, LocalizationKey hour, LocalizationKey minute, LocalizationKey second)
    {
        Utils.day = day.GetLocalized();
        Utils.hour = hour.GetLocalized();
        Utils.minute = minute.GetLocalized();
        Utils.second = second.GetLocalized();
    }

    /// <summary>
    /// Adding 999 ms rounds partial seconds up, so 4.2 s shows 5s while exactly 5 s stays 5s. Zero
    /// smaller units are dropped but their leading space stays: 59.5 s gives "1m ", and 90061 s
    /// gives "1d 1h 1m 1s".
    /// </summary>
    public static string FormatTimeSpan(TimeSpan time)
    {
        time += TimeSpan.FromMilliseconds(999);
        if (time.TotalMinutes < 1) {
            return time.Seconds + second;
        }
        if (time.TotalHours < 1)
        {
            return time.Minutes + minute + " " + (time.Seconds != 0 ? time.Seconds + second : string.Empty);
        }
        if (time.TotalDays < 1)
        {
            return time.Hours + hour + " " + (time.Minutes != 0 ? time.Minutes + minute + " " : string.Empty) + (time.Seconds != 0 ? time.Seconds + second : string.Empty);
        }

        return time.Days + day + " " + (time.Hours != 0 ? time.Hours + hour + " " : string.Empty) + (time.Minutes != 0 ? time.Minutes + minute + " " : string.Empty) + (time.Seconds != 0 ? time.Seconds + second : string.Empty);
    }

    /// <summary>
    /// Shows at most the two largest units: 3 h 0 min 20 s gives "3h ".
    /// </summary>
    public static string FormatTimeSpanShorter(TimeSpan time)
    {
        time += TimeSpan.FromMilliseconds(999);

        if (time.TotalMinutes < 1) {
            return time.Seconds + second;
        }
        if (time.TotalHours < 1)
        {
            return time.Minutes + minute + " " + (time.Seconds != 0 ? time.Seconds + second : string.Empty);
        }
        if (time.TotalDays < 1)
        {
            return time.Hours + hour + " " + (time.Minutes != 0 ? time.Minutes + minute : string.Empty);
        }

        return time.Days + day + " " + (time.Hours != 0 ? time.Hours + hour : string.Empty);
    }

    /// <summary>
    /// Minutes are the smallest unit, so 45 s gives "0m".
    /// </summary>
    public static string FormatTimeSpanMinutes(TimeSpan time)
    {
        time += TimeSpan.FromMilliseconds(999);

        if (time.TotalHours < 1)
        {
            return time.Minutes + minute;
        }
        if (time.TotalDays < 1)
        {
            return time.Hours + hour + " " + (time.Minutes != 0 ? time.Minutes + minute : string.Empty);
        }

        return time.Days + day + " " + (time.Hours != 0 ? time.Hours + hour : string.Empty);
    }
    
    /// <summary>
    /// Like FormatTimeSpanShorter, but with numbers padded to two digits: 5 min 7 s gives "05m
    /// 07s".
    /// </summary>
    public static string FormatTimeSpanShorterFixedSize(TimeSpan time)
    {
        time += TimeSpan.FromMilliseconds(999);

        if (time.TotalMinutes < 1) {
            return FixSize(time.Seconds) + second;
        }
        if (time.TotalHours < 1)
        {
            return FixSize(time.Minutes) + minute + " " + (time.Seconds != 0 ? FixSize(time.Seconds) + second : string.Empty);
        }
        if (time.TotalDays < 1)
        {
            return FixSize(time.Hours) + hour + " " + (time.Minutes != 0 ? FixSize(time.Minutes)+ minute : string.Empty);
        }

        return FixSize(time.Days) + day + " " + (time.Hours != 0 ? FixSize(time.Hours)+hour : string.Empty);
    }

    /// <summary>
    /// Always shows both units, even zero: exactly 2 h gives "02h 00m".
    /// </summary>
    public static string FormatTimeSpanShorterTimeLeft(TimeSpan time)
    {
        time += TimeSpan.FromMilliseconds(999);

        if (time.TotalMinutes < 1) {
            return FixSize(time.Seconds) + second;
        }
        if (time.TotalHours < 1)
        {
            return FixSize(time.Minutes) + minute + " " + FixSize(time.Seconds) + second;
        }
        if (time.TotalDays < 1)
        {
            return FixSize(time.Hours) + hour + " " + FixSize(time.Minutes) + minute;
        }

        return FixSize(time.Days) + day + " " + FixSize(time.Hours) + hour;
    }

    /// <summary>
    /// Pads 0 to 9 with a leading zero; larger values are unchanged.
    /// </summary>
    private static string FixSize(int total)
    {
        return total < 10 ? "0" + total : ""+total;
    }

    /// <summary>
    /// Maps value linearly from inA..inB onto outA..outB without clamping. For example, 5 with
    /// 0..10 onto 100..200 gives (-5*200 + -5*100) / -10 = 150. inA equal to inB divides by zero.
    /// </summary>
    public static float LinearTranfer(float value, float inA, float inB, float outA, float outB)
    {
        return ((inA - value) * outB + (value - inB) * outA) / (inA - inB);
    }

    /// <summary>
    /// null and "" come back unchanged. A longer string is cut to maxLength, which must not be
    /// negative.
    /// </summary>
    public static string Truncate(this string value, int maxLength) {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Length <= maxLength ? value : value.Substring(0, maxLength); 
    }

    /// <summary>
    /// Setting the parent keeps the world pose, so ResetLocal then moves the copy to the parent's
    /// origin. A copied component is not a GameObject and is returned without a parent.
    /// </summary>
    public static Object Instantiate(this MonoBehaviour script, Object original, Transform parent) {
        var copy = Object.Instantiate(original);

        if (copy is GameObject) {
            var inGame = (GameObject)copy;
            inGame.transform.parent = parent;
            inGame.transform.ResetLocal();
        }

        return copy;
    }
    /// <summary>
    /// Local position and rotation are set after parenting. Local scale stays as the parent
    /// assignment left it, which keeps the world scale.
    /// </summary>
    public static Object Instantiate(this MonoBehaviour script, Object original, Vector3 localPosition, Quaternion localRotation, Transform parent) {
        var copy = Object.Instantiate(original);

        if (copy is GameObject) {
            var inGame = (GameObject)copy;
            inGame.transform.parent = parent;
            inGame.transform.localPosition = localPosition;
            inGame.transform.localRotation = localRotation;
        }

        return copy;
    }
}
