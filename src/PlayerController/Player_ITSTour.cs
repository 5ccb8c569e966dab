using MetaversePack.Runtime;

namespace PlayerController
{
    /// <summary>
    /// The tour's player: its voice chat microphone can be forced mute.
    /// </summary>
    public class Player_ITSTour : Player
    {
        public new static Player_ITSTour localPlayerInstance;

        public bool forceMicMuteState;

        protected override void Awake()
        {
            base.Awake();
            if (Player.localPlayerInstance == this)
            {
                localPlayerInstance = this;
            }
        }
    }
}
