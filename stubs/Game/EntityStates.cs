// Stand-in for the game's entity states and their state machine: the Newt's kick, and the boss
// encounters' phase states.
using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public Type mainStateType = typeof(EntityStates.Idle);
        public EntityStates.EntityState state;
        private EntityStates.EntityState nextState;

        private void Awake() => SetState((EntityStates.EntityState)Activator.CreateInstance(mainStateType));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityStates.EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        /// <summary>Takes effect at the next frame.</summary>
        public void SetNextStateToMain() => nextState = (EntityStates.EntityState)Activator.CreateInstance(mainStateType);

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }

    public class Idle : EntityState { }
}

namespace EntityStates.NewtMonster
{
    /// <summary>The Newt, hit by a player, warns and after its duration kicks the players out.</summary>
    public class KickFromShop : EntityState
    {
        public static float duration = 2f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "The Newt is about to kick you out!" });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < duration) return;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "The Newt kicked the players out of the Bazaar." });
            outer.SetNextStateToMain();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    /// <summary>
    /// These phase states are empty here, so entering them does nothing, whereas the game's
    /// encounter phases carry the fight's logic.
    /// </summary>
    public class Phase1 : EntityState { }
    public class Phase2 : EntityState { }
    public class Phase3 : EntityState { }
    public class Phase4 : EntityState { }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class Phase1 : EntityState { }
    public class Phase2 : EntityState { }
    public class Phase3 : EntityState { }
    public class Phase4 : EntityState { }
}

namespace EntityStates.MeridianEvent
{
    public class Phase1 : EntityState { }
    public class Phase2 : EntityState { }
    public class Phase3 : EntityState { }
}
