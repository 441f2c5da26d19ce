/*
 * Callers report each outcome. Failed schedules the action once through a Sequence after the
 * current delay, then grows the delay. Succeded or Reset stops any pending run and returns to the
 * initial delay and zero retries.
 */
using System;
using AlreNor.Services.DevTools;

namespace AlreNor.Tools.Class
{
    /// <summary>
    /// Retries an action after a delay that grows by a multiplier on each failure, up to a
    /// maximum number of retries.
    /// </summary>
    public class ExponentialBackOff
    {
        private readonly Action _action;
        private readonly float _initialDelay;
        private readonly float _multiplier;
        private readonly int _maxRetries;

        private float _delay;
        private int _retries;
        private Sequence _pending;

        public ExponentialBackOff(Action action, float initialDelay, float multiplier, int maxRetries)
        {
            _action = action;
            _initialDelay = initialDelay;
            _multiplier = multiplier;
            _maxRetries = maxRetries;
            Reset();
        }

        public void Reset()
        {
            if (_pending != null)
            {
                _pending.StopNow();
                _pending = null;
            }
            _delay = _initialDelay;
            _retries = 0;
        }

        public void Succeded()
        {
            Reset();
        }

        public void Failed()
        {
            // After maxRetries scheduled attempts, further failures do nothing until a Reset.
            if (_retries >= _maxRetries)
            {
                return;
            }
            _retries++;
            _pending = Sequence.Create().AddDelay(_delay).AddAction(_action);
            // With initial delay 1 and multiplier 2, successive failures wait 1, then 2, then 4.
            _delay *= _multiplier;
            _pending.Run();
        }
    }
}
