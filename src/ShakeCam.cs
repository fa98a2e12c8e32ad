/*
 * Produces a decaying random 2D camera offset from two animation curves keyed in absolute
 * Time.time. Shake builds the curves starting at the current time, and the owner reads
 * ProcessShake each frame. ProcessShake returns zero when idle. Once time passes the last key of
 * both curves, it ends the shake, or rebuilds it when looping.
 */
using UnityEngine;

public class ShakeCam
{
    AnimationCurve _shakeAnimX;
    AnimationCurve _shakeAnimY;

    bool _shakeActive, _shakeLoop;
    float _duration, _amplitude, _frequency;

    public Vector3 ProcessShake()
    {
        Vector3 shakeNoise = Vector3.zero;
        if(_shakeActive)
        {
            float x = _shakeAnimX.Evaluate(Time.time);
            float y = _shakeAnimY.Evaluate(Time.time);

            shakeNoise.x = x;
            shakeNoise.y = y;

            if(Time.time > _shakeAnimX[_shakeAnimX.length - 1].time)
            {
                if(Time.time > _shakeAnimY[_shakeAnimY.length - 1].time)
                {
                    _shakeActive = false;

                    if(_shakeLoop)
                    {
                        Shake(_duration, _amplitude, _frequency, true);
                    }
                }
            }
        }

        return shakeNoise;
    }

    /// <summary>
    /// Only clears looping, so the current shake still plays to its end.
    /// </summary>
    public void StopShake()
    {
        _shakeLoop = false;
    }

    public void Shake(float duration, float amplitude, float frequency, bool loop = false)
    {
        _shakeLoop = loop;
        // Stored as given, since Shake is called again with it when looping.
        _duration = duration;
        _amplitude = amplitude;
        _frequency = frequency;

        _shakeAnimX = new AnimationCurve();
        _shakeAnimY = new AnimationCurve();

        float time = Time.time;
        _shakeAnimX.AddKey(time, 0f);
        _shakeAnimY.AddKey(time, 0f);

        // Adds one random key per step, each duration apart and ten times smaller than the last:
        // amplitude 1 and frequency 3 give peaks within 1, 0.1 and 0.01, then a zero key that ends
        // 4 * duration after the start.
        for(int i = 0; i < frequency; i++)
        {
            time += duration;

            Vector2 circle = Random.insideUnitCircle * amplitude;
            _shakeAnimX.AddKey(time, circle.x);
            _shakeAnimY.AddKey(time, circle.y);
            amplitude *= 0.1f;
        }

        time += duration;

        _shakeAnimX.AddKey(time, 0f);
        _shakeAnimY.AddKey(time, 0f);

        _shakeActive = true;
    }
}
