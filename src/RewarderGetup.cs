/*
 * Getup variant of RewarderGeneral that swaps in a waiter which holds reward back until the
 * physics rig has settled, but only when the start pose came from a non-training clip. The waiter
 * records the frame on which its waiting state flips, so callers can ask whether that happened on
 * a given frame, and mirrors its state into the debug record.
 */
using UnityEngine;

public class RewarderGetup : RewarderGeneral
{
    public override void Validate()
    {
        base.Validate();

        // Casting every stage's reward config makes validation throw InvalidCastException for a
        // stage whose config is of another type.
        foreach (CiriculumStage clipInfo in config.ciriculumStages)
        {
            _ = (RewardConfigBaseGetup)clipInfo.rewardConfigBase;
        }
    }

    public override void Init(BugCrawlerAgent ag)
    {
		base.Init(ag);
		// Replaces the plain waiter created in base.Init; the strategy was initialised before this
		// swap.
		waitForRigReady = new WaitForRigReadyGetup(this);
    }


    public class WaitForRigReadyGetup : WaitForRigReady
    {
        RewarderGetup rewarder;
		bool _isWaitForRigReady;
        public override bool isWaitForRigReady { get {
            return _isWaitForRigReady;
        }}

		bool lastisWaitForRigReady = false;
		int frameSwitched = 0;

        public WaitForRigReadyGetup(RewarderGetup rewarder)
        {
            this.rewarder = rewarder;
        }

        public override void ResetWaitForRigReady()
        {
            if(rewarder.randomStartPoseChooser.startPoseNonTrainingClip == null)
            {
                _isWaitForRigReady = false;
            }
            else
            {
                _isWaitForRigReady = true;
            }
			// -1 is used so no frame matches and no switch is reported until CheckWaitForRigReady
			// sees a change.
			frameSwitched = -1;
            lastisWaitForRigReady = _isWaitForRigReady;
			rewarder.db.WaitingForReadyRig = this.isWaitForRigReady;
        }

		public override bool DidWaitForStartBrainLoseControlThisFrame(int frm)
		{
			return frameSwitched == frm;
		}

        public override bool CheckWaitForRigReady(int frm)
        {
            // check wait for rig ready
            if(rewarder.randomStartPoseChooser.startPoseNonTrainingClip == null)
            {
                _isWaitForRigReady = false;
            }
            else
            {
                // Waits until at least two body parts touch ground; the switch frame is recorded
                // only when this result differs from the previous check.
                _isWaitForRigReady = !rewarder.CheckIfRigIsSettled();

				if(_isWaitForRigReady != lastisWaitForRigReady)
					frameSwitched = frm;

                 lastisWaitForRigReady = _isWaitForRigReady;
                rewarder.db.WaitingForReadyRig = this.isWaitForRigReady;
            }
            return isWaitForRigReady;
        }
    }
}
