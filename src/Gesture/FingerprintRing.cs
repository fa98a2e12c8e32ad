/*
 * A fixed-size circular history of one finger's samples, used to judge whether and how that finger
 * moves. The constructor fills every slot with the first sample, so the ring is full from the
 * start and _oldest always sits one slot after _newest. Each Add overwrites the oldest slot and
 * keeps _ringElapsedTime equal to the summed DeltaTime of all stored samples.
 */
namespace Gesture {
    using UnityEngine;
    using System.Collections;

    internal class FingerprintRing : IEnumerable {
        private Fingerprint[] _data;

        private int _size;
        private int _newest;
        private int _oldest;
        private float _ringElapsedTime;

        private Vector2 _initialFingerPosition;

        public FingerprintRing(int size, Fingerprint initial) {
            if (size < 1) { size = 1; }

            _newest = 0;
            _oldest = 1 % size;
            _size = size;

            _initialFingerPosition = initial.Position;

            _data = new Fingerprint[size];

			for (int i = 0; i < size; i++) {
                _data[i] = initial;
            }

            _ringElapsedTime = size * initial.DeltaTime;
        }

        /// <summary>
        /// True only while _newest is the last slot: with size 10, after the 9th Add and then after
        /// every further 10th Add.
        /// </summary>
        public bool Looped { get { return _newest == _size - 1; } }

        public bool BeyondMoveThreshold(int samples, float pixelThreshold) {
            if (samples < 1) { samples = 1; }
            if (samples > _size) { samples = _size; }

            Vector2 avgLocation = Vector2.zero;

            // Since _oldest follows _newest, this starts samples slots back; with size 10, _newest
            // 4 and samples 3 it reads slots 2, 3 and 4.
            int startIdx = _oldest + (_size - samples);
            for (int i = 0; i < samples; i++) {
                avgLocation += _data[(startIdx + i) % _size].Position;
            }

            avgLocation = avgLocation / samples;

            // The threshold is compared with the squared distance from the recent average.
            return (_data[_newest].Position - avgLocation).sqrMagnitude > pixelThreshold;
        }

        public Vector2 RingDistance() {
            return _data[_newest].Position - _data[_oldest].Position;
        }

        /// <summary>
        /// Vector2.Angle is unsigned and in degrees, so the result is degrees per second over this
        /// ring's span, without direction.
        /// </summary>
        public float RingAngularVelocity(FingerprintRing other) {
            return Vector2.Angle(
                _data[_newest].Position - other.Newest().Position,
                _data[_oldest].Position - other.Oldest().Position
                ) / _ringElapsedTime;
        }

        public void Add(Fingerprint fingerprint) {
            int newIndex = (_newest + 1) % _size;

			_ringElapsedTime += fingerprint.DeltaTime - _data[newIndex].DeltaTime;

            _data[newIndex] = fingerprint;
            _newest = newIndex;
            _oldest = (_oldest + 1) % _size;
        }

        public Fingerprint Oldest() {
            return _data[_oldest];
        }

        public Fingerprint Newest() {
            return _data[_newest];
        }

        public IEnumerator GetEnumerator() {
            return new FingerprintRingEnumerator(_data, _oldest, _size);
        }

    }

    internal class FingerprintRingEnumerator : IEnumerator {
        private Fingerprint[] _data; 
        private int _current;
        private int _oldest;
        private int _size;
        private int _iterations;

        public FingerprintRingEnumerator(Fingerprint[] data, int oldest, int size) {
            _data = data;
            _oldest = oldest;
            _size = size;

            // Starts one slot before _oldest so the first MoveNext lands on it; MoveNext returns
            // true _size times.
            _current = (oldest + size - 1) % size;
            _iterations = 0;
        }

		object IEnumerator.Current { get { return Current; } }
		public Fingerprint Current { get { return _data[_current]; } }

        public bool MoveNext() {
            _current = (_current + 1) % _size;
            return _iterations++ < _size;
        }

        public void Reset() {
            _current = (_oldest + _size - 1) % _size;
            _iterations = 0;
        }
    }
}
