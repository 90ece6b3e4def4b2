using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FullSerializer;
using MPLobbyServer;
using WBAB;
using UnityEngine;
using Object = UnityEngine.Object;

namespace veltatia
{
    [Serializable]
    public class Game : IActionHandler
    {
       	
        #region Public Properties
        /// <summary>
        /// When true, RunGame checks that a DeepCopy of the state compares equal before the loop.
        /// After the loop it runs TestActions, which undoes and redoes the whole recorded action
        /// history and asserts that the state comes back unchanged.
        /// </summary>
        public static bool DEBUG_actions = false;
        /// <summary>
        /// Game whose handler fields receive the notifications raised by the Do... handlers and
        /// most phase routines. Being thread-static, it is set by SetEventListener for the calling
        /// thread only and reads as null on any other thread. On such a thread the guarded
        /// notifications are skipped.
        /// </summary>
        [ThreadStatic] public static Game EventListener;

        public static float DamagesModifier = .75f;
        /// <summary>
        /// Factor applied to the approach-fire hit modifier in ApproachFire and
        /// PredictionApproachFire before it is floored and clamped to 1..10. At 1 it leaves the
        /// modifier unchanged.
        /// </summary>
        public static float ApproachDamageModifier = 1f;

        /// <summary>
        /// The split-fire, hit and advance tip flags are set the first time their tip is
        /// considered, so each of those tutorial tips appears at most once per thread.
        /// </summary>
        [ThreadStatic] private static bool checkSplitFireTip;
        [ThreadStatic] private static bool checkHitTip;
        [ThreadStatic] private static bool checkAdvanceAfterCombatTip;
        [ThreadStatic] private static bool checkSecondRoundTip;
        // Per thread, as the MCTS playouts run games on their own threads; unset reads as true.
        [ThreadStatic] private static bool? mustEndCombatOnThread;
        /// <summary>
        /// PerformCombatRound clears this when it offers advances, and the Advance phase sets it
        /// again before fighting on. A first round that finishes with no advances resets the combat
        /// only while it is true.
        /// </summary>
        private static bool mustEndCombat { get { return mustEndCombatOnThread ?? true; } set { mustEndCombatOnThread = value; } }

        /// <summary>
        /// Handler fields are public so the Do... methods can invoke them on EventListener
        /// directly. The event properties below only add to and remove from these same fields.
        /// Several are invoked without a null check, so the listener game needs a view attached
        /// through AttachGameView.
        /// </summary>
        public EventHandler<CombatEndedEventArgs> CombatEndedEvent;

        public EventHandler<ScenarioLoadedEventArgs> ScenarioLoadedEvent;

        public EventHandler<TurnStartedEventArgs> TurnStartedEvent;

        public EventHandler<DayStartedEventArgs> DayStartedEvent;

        public EventHandler<MarkerPulledEventArgs> MarkerPulledEvent;

        public EventHandler<ActiveFactionChangedEventArgs> ActiveFactionChangedEvent;

        public EventHandler<EngagementSelectedEventArgs> EngagementSelectedEvent;

        public EventHandler<UnitSelectedForRallyEventArgs> UnitSelectedForRallyEvent;

        public EventHandler<UnitSelectedForHealEventArgs> UnitSelectedForHealEvent;

        public EventHandler<UnitSelectedForMovementEventArgs> UnitSelectedForMovementEvent;

        public EventHandler<SpaceSelectedForMovementEventArgs> SpaceSelectedForMovementEvent;

        public EventHandler<OwnershipChangedEventArgs> OwnershipChangedEvent;

        public EventHandler<UnitApproachFiredEventArgs> UnitApproachFiredEvent;

        public EventHandler<UnitAttackedEventArgs> UnitAttackedEvent;

        public EventHandler<UnitMovedEventArgs> UnitMovedEvent;

        public EventHandler<UnitSelectedForAttackerRetreatEventArgs> UnitSelectedForAttackerRetreatEvent;

        public EventHandler<UnitSelectedForAttackerOptOutEventArgs> UnitSelectedForAttackerOptOutEvent;

        public EventHandler<UnitRetreatedEventArgs> UnitRetreatedEvent;

        public EventHandler<CombatStageChangedEventArgs> CombatStageChangedEvent;

        public EventHandler<UnitSelectedForAdvanceEventArgs> UnitSelectedForAdvanceEvent;

        public EventHandler<SpaceSelectedForAdvanceEventArgs> SpaceSelectedForAdvanceEvent;

        public EventHandler<UnitAdvancedEventArgs> UnitAdvancedEvent;

        public EventHandler<DebugLogEventArgs> DebugLogEvent;

        public EventHandler<CombatStartedEventArgs> CombatStartedEvent;

        public EventHandler<UnitSelectedForBombardmentEventArgs> UnitSelectedForBombardmentEvent;

        public EventHandler<SpaceSelectedForBombardmentEventArgs> SpaceSelectedForBombardmentEvent;

        public EventHandler<UnitBombardedEventArgs> UnitBombardedEvent;

        public EventHandler<UnitHitEventArgs> UnitHitEvent;

        public EventHandler<UnitDemoralizedEventArgs> UnitDemoralizedEvent;

        public EventHandler<UnitLossesEventArgs> UnitLossesEvent;

        public EventHandler<UnitShatteredEventArgs> UnitShatteredEvent;

        public EventHandler<PhaseChangedEventArgs> PhaseChangedEvent;

        public EventHandler<ResyncEventArgs> ResyncEvent;

        public EventHandler<UnitRalliedEventArgs> UnitRalliedEvent;

        public EventHandler<GameOverEventArgs> GameOverEvent;

        public EventHandler<UndoEnterMoveEventArgs> UndoEnterMoveEvent;

        public EventHandler<DebugScreenShotArgs> DebugScreenShotEvent;

        public EventHandler<GameAsyncEventArgs> GameAsyncEvent;

        public EventHandler<VictoryCheckedEventArgs> VictoryCheckedEvent;

        public EventHandler<ReadOutEventArgs> ReadOutEvent;

        /// <summary>
        /// Read by SaveAndQuit. When true, an Async reply parks the loop waiting for the
        /// multiplayer turn. When false, every quitting reply ends the game.
        /// </summary>
        public bool saveOnQuit = true;
        [NonSerialized]
        public string debugStatus = "Not Initialized";

        #endregion // Public Properties

        #region Private State

        /// <summary>
        /// The live state that every method here reads and writes. stateMP is a second state:
        /// InitializeGame builds it alongside the live one, and RunGame replaces it with a deep
        /// copy for a new multiplayer game.
        /// </summary>
        private GameState state;
        private GameState stateMP;
        private bool gameEnded;
        /** game state guid */
        private Guid gameGuid;

        public PBEMGameFile pbemGameFile = null;
        /// <summary>
        /// Set from the result of each EvaluateGameOver call.
        /// </summary>
        public VictoryType Victory = VictoryType.StillInProgress;
        #endregion // Private State

        #region Private Properties

        /// <summary>
        /// Set by RemovePulledMarker. The main loop then forces CombatInitiative and reuses the
        /// stored marker instead of pulling a new one, and the flag is cleared after one pass of
        /// the phase switch.
        /// </summary>
        private bool mustRunLastMarker;
        private bool isScenarioLoaded;
        public bool NewMultiplayerGame = false;
        public bool Startspitting = false;
        /// <summary>
        /// Marker driving the current activation. The phase cases read its CombatFaction for combat
        /// and its Formation for movement.
        /// </summary>
        private Marker marker;
        private DateTime start;
        /// <summary>
        /// First-round hit counts keyed by attacker/defender pair: one table for combat fire and
        /// one for approach fire. PerformAttacks fills and reuses them, RemoveAttacksForUnit drops
        /// entries where a unit is the attacker, and ResetAfterCombat clears both.
        /// </summary>
        private Dictionary<KeyValuePair<Unit, Unit>, int> attackHits;
        private Dictionary<KeyValuePair<Unit, Unit>, int> attackHitsAppr;
        /// <summary>
        /// Attacker assumed by the last combat preview. When it changes, the cached preview advance
        /// opportunities are thrown away.
        /// </summary>
        private Formation.FactionType lastAttacker;
        /// <summary>
        /// Advance opportunities predicted per engagement, filled by PredictionPerformCombatRound
        /// during CalculateCombatPreview.
        /// </summary>
        private Dictionary<Map.Engagement, List<Map.Advance>> advanceOpportunities;
        /// <summary>
        /// Rebuilt for each unit picked in ResolveMovement. It maps each reachable end hex to the
        /// first legal path found that ends there.
        /// </summary>
        public SerializableDictionari<int, Hexgrid.Path> endSpaceToPath = new SerializableDictionari<int, Hexgrid.Path>();
        [fsIgnore]
        private CombatLog combatLog;
        /// <summary>
        /// While true, both loops in MainGameLoop spin without acting. SaveAndQuit sets it on an
        /// Async reply.
        /// </summary>
        private bool isWaitingForMP = false;

        /// <summary>
        /// True only while ResolveMovement waits for the end-hex reply of a selected unit.
        /// </summary>
        public static bool SelectedUnitAndWaitingForInput = false;
        #endregion // Private Properties

        #region Events

        /// <summary>
        /// Each event below forwards add and remove to the public field of the same name plus
        /// Event, so subscribing through the event or the field has the same effect.
        /// </summary>
        public event EventHandler<CombatEndedEventArgs> CombatEnded
        {
            add { CombatEndedEvent += value; }
            remove { CombatEndedEvent -= value; }
        }

        public event EventHandler<ScenarioLoadedEventArgs> ScenarioLoaded
        {
            add { ScenarioLoadedEvent += value; }
            remove { ScenarioLoadedEvent -= value; }
        }

        public event EventHandler<TurnStartedEventArgs> TurnStarted
        {
            add { TurnStartedEvent += value; }
            remove { TurnStartedEvent -= value; }
        }

        public event EventHandler<DayStartedEventArgs> DayStarted
        {
            add { DayStartedEvent += value; }
            remove { DayStartedEvent -= value; }
        }

        public event EventHandler<MarkerPulledEventArgs> MarkerPulled
        {
            add { MarkerPulledEvent += value; }
            remove { MarkerPulledEvent -= value; }
        }

        public event EventHandler<ActiveFactionChangedEventArgs> ActiveFactionChanged
        {
            add { ActiveFactionChangedEvent += value; }
            remove { ActiveFactionChangedEvent -= value; }
        }

        public event EventHandler<EngagementSelectedEventArgs> EngagementSelected
        {
            add { EngagementSelectedEvent += value; }
            remove { EngagementSelectedEvent -= value; }
        }

        public event EventHandler<UnitSelectedForRallyEventArgs> UnitSelectedForRally
        {
            add { UnitSelectedForRallyEvent += value; }
            remove { UnitSelectedForRallyEvent -= value; }
        }

        public event EventHandler<UnitSelectedForHealEventArgs> UnitSelectedForHeal
        {
            add { UnitSelectedForHealEvent += value; }
            remove { UnitSelectedForHealEvent -= value; }
        }

        public event EventHandler<UnitSelectedForMovementEventArgs> UnitSelectedForMovement
        {
            add { UnitSelectedForMovementEvent += value; }
            remove { UnitSelectedForMovementEvent -= value; }
        }

        public event EventHandler<SpaceSelectedForMovementEventArgs> SpaceSelectedForMovement
        {
            add { SpaceSelectedForMovementEvent += value; }
            remove { SpaceSelectedForMovementEvent -= value; }
        }

        public event EventHandler<OwnershipChangedEventArgs> OwnershipChanged
        {
            add { OwnershipChangedEvent += value; }
            remove { OwnershipChangedEvent -= value; }
        }

        public event EventHandler<UnitApproachFiredEventArgs> UnitApproachFired
        {
            add { UnitApproachFiredEvent += value; }
            remove { UnitApproachFiredEvent -= value; }
        }

        public event EventHandler<UnitAttackedEventArgs> UnitAttacked
        {
            add { UnitAttackedEvent += value; }
            remove { UnitAttackedEvent -= value; }
        }

        public event EventHandler<UnitMovedEventArgs> UnitMoved
        {
            add { UnitMovedEvent += value; }
            remove { UnitMovedEvent -= value; }
        }

        public event EventHandler<UnitSelectedForAttackerRetreatEventArgs> UnitSelectedForAttackerRetreat
        {
            add { UnitSelectedForAttackerRetreatEvent += value; }
            remove { UnitSelectedForAttackerRetreatEvent -= value; }
        }

        public event EventHandler<UnitSelectedForAttackerOptOutEventArgs> UnitSelectedForAttackerOptOut
        {
            add { UnitSelectedForAttackerOptOutEvent += value; }
            remove { UnitSelectedForAttackerOptOutEvent -= value; }
        }

        public event EventHandler<UnitRetreatedEventArgs> UnitRetreated
        {
            add { UnitRetreatedEvent += value; }
            remove { UnitRetreatedEvent -= value; }
        }

        public event EventHandler<CombatStageChangedEventArgs> CombatStageChanged
        {
            add { CombatStageChangedEvent += value; }
            remove { CombatStageChangedEvent -= value; }
        }

        public event EventHandler<UnitSelectedForAdvanceEventArgs> UnitSelectedForAdvance
        {
            add { UnitSelectedForAdvanceEvent += value; }
            remove { UnitSelectedForAdvanceEvent -= value; }
        }

        public event EventHandler<SpaceSelectedForAdvanceEventArgs> SpaceSelectedForAdvance
        {
            add { SpaceSelectedForAdvanceEvent += value; }
            remove { SpaceSelectedForAdvanceEvent -= value; }
        }

        public event EventHandler<UnitAdvancedEventArgs> UnitAdvanced
        {
            add { UnitAdvancedEvent += value; }
            remove { UnitAdvancedEvent -= value; }
        }

        public event EventHandler<DebugLogEventArgs> DebugLog
        {
            add { DebugLogEvent += value; }
            remove { DebugLogEvent -= value; }
        }

        public event EventHandler<CombatStartedEventArgs> CombatStarted
        {
            add { CombatStartedEvent += value; }
            remove { CombatStartedEvent -= value; }
        }

        public event EventHandler<UnitSelectedForBombardmentEventArgs> UnitSelectedForBombardment
        {
            add { UnitSelectedForBombardmentEvent += value; }
            remove { UnitSelectedForBombardmentEvent -= value; }
        }

        public event EventHandler<SpaceSelectedForBombardmentEventArgs> SpaceSelectedForBombardment
        {
            add { SpaceSelectedForBombardmentEvent += value; }
            remove { SpaceSelectedForBombardmentEvent -= value; }
        }

        public event EventHandler<UnitBombardedEventArgs> UnitBombarded
        {
            add { UnitBombardedEvent += value; }
            remove { UnitBombardedEvent -= value; }
        }

        public event EventHandler<UnitHitEventArgs> UnitHit
        {
            add { UnitHitEvent += value; }
            remove { UnitHitEvent -= value; }
        }

        public event EventHandler<UnitDemoralizedEventArgs> UnitDemoralized
        {
            add { UnitDemoralizedEvent += value; }
            remove { UnitDemoralizedEvent -= value; }
        }

        public event EventHandler<UnitLossesEventArgs> UnitLosses
        {
            add { UnitLossesEvent += value; }
            remove { UnitLossesEvent -= value; }
        }

        public event EventHandler<UnitShatteredEventArgs> UnitShattered
        {
            add { UnitShatteredEvent += value; }
            remove { UnitShatteredEvent -= value; }
        }

        public event EventHandler<PhaseChangedEventArgs> PhaseChanged
        {
            add { PhaseChangedEvent += value; }
            remove { PhaseChangedEvent -= value; }
        }

        public event EventHandler<ResyncEventArgs> Resync
        {
            add { ResyncEvent += value; }
            remove { ResyncEvent -= value; }
        }

        public event EventHandler<UnitRalliedEventArgs> UnitRallied
        {
            add { UnitRalliedEvent += value; }
            remove { UnitRalliedEvent -= value; }
        }

        public event EventHandler<GameOverEventArgs> GameOver
        {
            add { GameOverEvent += value; }
            remove { GameOverEvent -= value; }
        }

        public event EventHandler<UndoEnterMoveEventArgs> UndoEnterMove
        {
            add { UndoEnterMoveEvent += value; }
            remove { UndoEnterMoveEvent -= value; }
        }

        public event EventHandler<DebugScreenShotArgs> DebugTakeScreenShot
        {
            add { DebugScreenShotEvent += value; }
            remove { DebugScreenShotEvent -= value; }
        }

        public event EventHandler<GameAsyncEventArgs> GameAsync
        {
            add { GameAsyncEvent += value; }
            remove { GameAsyncEvent -= value; }
        }

        public event EventHandler<VictoryCheckedEventArgs> VictoryChecked
        {
            add { VictoryCheckedEvent += value; }
            remove { VictoryCheckedEvent -= value; }
        }

        public event EventHandler<ReadOutEventArgs> ReadOut
        {
            add { ReadOutEvent += value; }
            remove { ReadOutEvent -= value; }
        }

        #endregion // Events

        #region Public Properties

        /// <summary>
        /// Assigns the field directly because the State setter reads Phase from its value, which
        /// would fail on null.
        /// </summary>
        public Game()
		{
            this.state = null;
            GameEnded = false;
		}

		/// <summary>
		/// Extension used in save names such as the autosave file.
		/// </summary>
		public static string FileExtension {
			get { return "veltatia"; }
		}

		public Guid GameGuid {
			get { return this.gameGuid; }
		}

		/// <summary>
		/// The setter needs a non-null value because it reads Phase from it. Whenever
		/// allAdvanceOpportunities is present in the phase, it logs the advance count at error
		/// level as a trace.
		/// </summary>
		public GameState State {
            get { return this.state; }
		    set
		    {
		        this.state = value;
		        if (state.Phase["allAdvanceOpportunities"] != null)
		        {
                    Debug.LogError("Changed STATE to: " + state + " advanceOpportunities: " + ((SerializableObject)state.Phase["allAdvanceOpportunities"]).myAdvances.Count);
		        }
		    }
		}

        public GameState StateMP
        {
            get { return this.stateMP; }
            set
            {
                this.stateMP = value;
            }
        }

        public string SaveName {
			get { return this.state.Meta.SaveName; }
		}

        /// <summary>
        /// Controller callbacks copied in by AttachGameController. PerformPhaseQuery invokes the
        /// one matching the current query, so all of them must be set before RunGame reaches a
        /// query.
        /// </summary>
        public Yield Yield { get; set; }

        public SelectUnit SelectUnitForMove { get; set; }

        public SelectHex SelectHexForMove { get; set; }

        public SelectUnit SelectUnitForBombardment { get; set; }

        public SelectHex SelectHexForBombardment { get; set; }

        public SelectUnit SelectUnitForAdvance { get; set; }

        public SelectHex SelectHexForAdvance { get; set; }
		
		public BinaryChoice PlayCombatInitiative { get; set; }

        public SelectUnit SelectUnitForAttackerRetreat { get; set; }

        public SelectUnit SelectUnitForOptOutOfCombat { get; set; }

        public bool GameEnded
        {
            get
            {
                return gameEnded;
            }
            set
            {
                gameEnded = value;
            }
        }

        public bool IsWaitingForMp
        {
            get { return isWaitingForMP; }
            set { isWaitingForMP = value; }
        }
        #endregion // Public Properties

        #region IActionHandler members

		/// <summary>
		/// Dispatches on the exact runtime type, so a subclass of a listed action is not matched
		/// and throws ArgumentException. Map-level actions go to state.Map, per-unit actions to the
		/// unit resolved from the current state, and the rest to the Do... handlers below, many of
		/// which only notify the view. Action.CurrentAction names the action being applied for the
		/// length of the call.
		/// </summary>
		public void DoAction(Action action)
        {
            Action.CurrentAction = action;
            var type = action.GetType();
            if (type == typeof(AdvanceAction))
            {
                state.Map.DoAction(action);
            }
            else if (type == typeof(ApproachFireAction))
            {
                DoApproachFireAction((ApproachFireAction)action);
            }
            else if(type == typeof(AttackAction))
            {
                DoAttackAction((AttackAction)action);
            }
            else if (type == typeof(BombardmentAction))
		    {
		        DoBombardmentAction((BombardmentAction) action);
		    }
            else if (type == typeof(BombardmentChoiceAction))
		    {
		        DoBombardmentChoiceAction((BombardmentChoiceAction) action);
		    }
            else if(type == typeof(ChangeOwnershipAction))
            {
                state.Map.DoAction(action);
            }
            else if (type == typeof(CombatStageChangeAction))
            {
                DoCombatStageChangeAction((CombatStageChangeAction) action);
            }
            else if (type == typeof(CombatTurnAction))
            {
                DoCombatTurnAction((CombatTurnAction) action);
            }
            else if (type == typeof(ConvertToLossAction))
            {
                action.UnitInGameState(state).DoAction(action);
            }
            else if (type == typeof(DamageAction))
            {
                action.UnitInGameState(state).DoAction(action);
            }
            else if (type == typeof(DemoralizeAction))
            {
                action.UnitInGameState(state).DoAction(action);
            }
            else if(action.GetType() == typeof(EndTurnAction))
            {
                DoEndTurnAction((EndTurnAction) action);
            }
            else if(type == typeof(EnterAction))
            {
                state.Map.DoAction((EnterAction)action);
            }
			else if(type == typeof(ExitAction))
			{
                state.DoAction(action);
			}
            else if (type == typeof(HitAction))
            {
                action.UnitInGameState(state).DoAction(action);
            }
            else if(type == typeof(MoveAction))
            {
                state.Map.DoAction(action);
            }
            else if (type == typeof(MovementTurnAction))
            {
                DoMovementTurnAction((MovementTurnAction)action);
            }
            else if (type == typeof(NewTurnAction))
            {
                DoNewTurnAction((NewTurnAction)action);
            }
            else if(type == typeof(OptOutOfCombatAction))
            {
                DoOptOutOfCombatAction((OptOutOfCombatAction)action);
            }
            else if(type == typeof(PhaseChangeAction))
            {
                DoPhaseChangeAction((PhaseChangeAction)action);
            }
            else if(type == typeof(RallyChoiceAction))
            {
                DoRallyChoiceAction((RallyChoiceAction)action);
            }
            else if(type == typeof(RallyAction))
            {
                action.UnitInGameState(state).DoAction((RallyAction)action);
            }
            else if(type == typeof(RetreatChoiceAction))
            {
                DoRetreatChoiceAction((RetreatChoiceAction)action);
            }
            else if(type == typeof(RetreatAction))
            {
                state.Map.DoAction(action);
            }
			else if(type == typeof(ShatterAction))
			{
		        state.Map.DoShatterAction((ShatterAction)action);
			}
			else if(type == typeof(UnitChoiceAction))
			{
                DoUnitChoiceAction((UnitChoiceAction)action);
			}
			else
			{
				throw new ArgumentException("Cannot handle action: " + action);
			}
            Action.CurrentAction = null;
            // Debug snapshot refreshed after each applied action.
            debugStatus = this.ToString();
		}

		/// <summary>
		/// Changes no state. It only reports the already-rolled shots and hits to the view, with
		/// unit and target resolved in the current state.
		/// </summary>
		public void DoApproachFireAction(ApproachFireAction anAction)
		{
			if(EventListener != null)
			{
				EventListener.UnitApproachFiredEvent(this, new UnitApproachFiredEventArgs(
				    this.state,
                    anAction.UnitInGameState(this.state),
                    anAction.TargetInGameState(this.state),
                    anAction.ChanceToHit,
                    anAction.Shots,
                    anAction.Hits,
                    anAction.TargetHex,
                    anAction.UnitInGameState(this.state).AttackingStrength
                    ));
			}
		}

		/// <summary>
		/// Notification only, like the approach-fire case, but it also carries the combat round.
		/// The hits themselves are applied later by ResolveHits.
		/// </summary>
		public void DoAttackAction(AttackAction anAction)
		{
			if(EventListener != null)
			{
				EventListener.UnitAttackedEvent(this, new UnitAttackedEventArgs(
                    this.state,
                    anAction.UnitInGameState(this.state),
                    anAction.TargetInGameState(this.state),
                    anAction.ChanceToHit,
                    anAction.Shots,
                    anAction.Hits,
                    anAction.TargetHex,
                    anAction.UnitInGameState(this.state).AttackingStrength,
                    anAction.Round
                    ));
			}
		}

        /// <summary>
        /// Reports a bombardment after the hits and demoralization were already applied by
        /// ExecuteBombardmentChoiceAction. The target's hex is looked up in the current state.
        /// </summary>
        public void DoBombardmentAction(BombardmentAction anAction)
        {
            var bombardingUnit = anAction.UnitInGameState(this.state);
            var targetUnit = anAction.TargetInGameState(this.state);
            var targetHexID = this.state.Map.UnitLocation(targetUnit);
            if (EventListener != null)
            {
                EventListener.UnitBombardedEvent(this, new UnitBombardedEventArgs(this.state, bombardingUnit, targetHexID, anAction.Demoralizations, targetUnit));
            }
        }

        /// <summary>
        /// A BombardingSpace below zero is the first half of a choice, a unit picked without a
        /// target, so the view is sent that unit's possible target hexes. Otherwise the view is
        /// sent the chosen hex.
        /// </summary>
        public void DoBombardmentChoiceAction(BombardmentChoiceAction  action)
        {
            if (action.BombardingSpace < 0)
            {
                var unit = action.UnitInGameState(this.state);
                var spaces = this.state.Map.GetBombardmentTargets(unit);
                if (EventListener != null)
                {
                    this.UnitSelectedForBombardmentEvent(this,
                        new UnitSelectedForBombardmentEventArgs(this.state, unit, spaces));
                }
            }
            else if (EventListener != null)
            {
                SpaceSelectedForBombardmentEvent(this,
                    new SpaceSelectedForBombardmentEventArgs(this.state, action.BombardingSpace));
            }
        }
        public void DoCombatStageChangeAction(CombatStageChangeAction anAction)
        {
            if (EventListener != null)
            {
                EventListener.CombatStageChangedEvent(this, new CombatStageChangedEventArgs(state, anAction.OldStage, anAction.NewStage));
            }
        }

        /// <summary>
        /// Starts a combat activation. Flags from the last combat are cleared, the faction's combat
        /// marker is pulled, and that faction becomes active. Playing the initiative spends it,
        /// leaving Neutral; UndoCombatTurnAction gives it back to the action's faction.
        /// </summary>
        public void DoCombatTurnAction(CombatTurnAction anAction)
        {
            this.ResetUnitsAfterCombat();
            Marker marker = new Marker(anAction.Faction, null, anAction.InvokedInitiative);
            this.state.Markers.PullMarker(marker);
            if (anAction.InvokedInitiative)
            {
                this.state.Markers.Initiative = Formation.FactionType.Neutral;
            }
            if (EventListener != null)
            {
                // Here the listener itself is the sender, unlike most notifications in this class.
                EventListener.MarkerPulledEvent(EventListener,
                    new MarkerPulledEventArgs(this.state, marker));
            }
            this.SetActiveFaction(marker.CombatFaction);
        }
        
        /// <summary>
        /// Movement activation for one formation: a marker with a Neutral combat faction and that
        /// formation is pulled. The formation's faction becomes active only when it has a unit able
        /// to move, so a useless marker leaves the active side as it was.
        /// </summary>
        public void DoMovementTurnAction(MovementTurnAction anAction)
        {
            this.ResetUnitsAfterCombat();
            this.state.Map.ResetUnitsEnteredVia();
            Marker marker = new Marker(Formation.FactionType.Neutral, anAction.Formation, false);

            this.state.Markers.PullMarker(marker);
            if (EventListener != null)
            {
                EventListener.MarkerPulledEvent(EventListener,
                    new MarkerPulledEventArgs(this.state, marker));
            }
            if (anAction.HasMoveableUnits)
            {
                this.SetActiveFaction(marker.Formation.Faction);
            }
        }

        /// <summary>
        /// Puts a pulled marker back in play. The marker is kept in the field, and
        /// mustRunLastMarker makes the main loop run it again in CombatInitiative, refreshing the
        /// controller's queries instead of pulling.
        /// </summary>
        public void RemovePulledMarker(Marker marker)
        {
            this.marker = marker;
            this.state.Markers.RemovePulledMarker(marker);
            this.mustRunLastMarker = true;
        }

        /// <summary>
        /// The state applies the turn change first. TurnStarted is always raised, and DayStarted
        /// follows only when the action starts a new day.
        /// </summary>
        public void DoNewTurnAction(NewTurnAction anAction)
        {
            this.state.DoAction(anAction);
            if (EventListener != null)
            {
                EventListener.TurnStartedEvent(this, new TurnStartedEventArgs(this.state, anAction.Turn, anAction.NewDay, anAction));
                if(anAction.NewDay)
                {
                     EventListener.DayStartedEvent(this, new DayStartedEventArgs(this.state, anAction.Turn, anAction));
                }
            }
        }

        /// <summary>
        /// Copies the outcome into the state whether or not a listener exists; only the
        /// notifications depend on one. A finished game also sets UnityMain.UploadCheck before
        /// GameOver is raised.
        /// </summary>
        public void DoEndTurnAction(EndTurnAction anAction)
        {
            this.state.Victory = anAction.Victory;
            this.state.WinnerFaction = anAction.WinnerFaction;
            if (EventListener != null)
            {
                if (anAction.VictoryChecked != null)
                {
                    EventListener.VictoryCheckedEvent(this,
                                                             new VictoryCheckedEventArgs(this.state,
                                                                                         anAction.VictoryChecked));   
                }
                if (anAction.Victory != VictoryType.StillInProgress)
                {
                    if (EventListener != null)
                    {
                        UnityMain.UploadCheck = true;
                        EventListener.GameOverEvent(this,
                            new GameOverEventArgs(this.state, state.WinnerFaction, state.Victory));
                    }
                }
            }
        }

        public void DoOptOutOfCombatAction(OptOutOfCombatAction anAction)
        {
        }

        /// <summary>
        /// Sets the new phase on the state. UndoPhaseChangeAction restores OldPhase, so ChangePhase
        /// creates the pair's action once and both applies and records it.
        /// </summary>
        public void DoPhaseChangeAction(PhaseChangeAction anAction)
        {

            this.State.Phase.SetPhase(anAction.NewPhase);
            if (EventListener != null)
            {
                EventListener.PhaseChangedEvent(this, new PhaseChangedEventArgs(this.state, anAction.OldPhase, anAction.NewPhase));
            }
        }

        /// <summary>
        /// Only tells the view which unit was picked to rally. The rally roll happens in
        /// ExecuteRallyChoiceAction.
        /// </summary>
        public void DoRallyChoiceAction(RallyChoiceAction anAction)
        {
            if (EventListener != null)
            {
                var unit = anAction.UnitInGameState(this.state);
                UnitSelectedForRallyEvent(this, new UnitSelectedForRallyEventArgs(this.state, unit));
            }
        }
        public void DoRetreatChoiceAction(RetreatChoiceAction action)
        {
        }

        /// <summary>
        /// Sends the picked unit and its reachable hexes to the view, as a movement or an advance
        /// selection depending on IsAdvance. ResolveMovement and AdvanceAfterCombat apply this
        /// action without recording it, so it never reaches the undo path.
        /// </summary>
        public void DoUnitChoiceAction(UnitChoiceAction anAction)
        {
            if (EventListener != null)
            {
                var unit = anAction.UnitInGameState(this.state);
                if(!anAction.IsAdvance)
                    EventListener.UnitSelectedForMovementEvent(EventListener,
                    new UnitSelectedForMovementEventArgs(this.state, unit, anAction.AvailableSpaces));
                else
                {
                    EventListener.UnitSelectedForAdvanceEvent(EventListener,
                    new UnitSelectedForAdvanceEventArgs(this.state, unit, anAction.AvailableSpaces));
                }

            }
        }

        /// <summary>
        /// Mirror of DoAction with the same exact-type dispatch. RetreatChoiceAction is accepted
        /// and left alone. Types with no case here, such as RallyChoiceAction and UnitChoiceAction,
        /// throw ArgumentException.
        /// </summary>
        public void UndoAction(Action action)
        {
            Action.CurrentAction = action;
            var type = action.GetType();
            if (type == typeof(AdvanceAction))
            {
                UndoAdvanceAction((AdvanceAction)action);
            }
            else if (type == typeof(ApproachFireAction))
            {
                UndoApproachFireAction((ApproachFireAction)action);
            }
            else if (type == typeof(AttackAction))
            {
                UndoAttackAction((AttackAction)action);
            }
            else if (type == typeof(BombardmentAction))
            {
                UndoBombardmentAction((BombardmentAction)action);
            }
            else if (type == typeof(BombardmentChoiceAction))
            {
                UndoBombardmentChoiceAction((BombardmentChoiceAction)action);
            }
            else if (type == typeof(ChangeOwnershipAction))
            {
                state.Map.UndoAction(action);
            }
            else if (type == typeof(CombatStageChangeAction))
            {
                UndoCombatStageChangeAction((CombatStageChangeAction)action);
            }
            else if (type == typeof(CombatTurnAction))
            {
                UndoCombatTurnAction((CombatTurnAction)action);
            }
            else if (type == typeof(ConvertToLossAction))
            {
                action.UnitInGameState(state).UndoAction(action);
            }
            else if (type == typeof(DamageAction))
            {
                action.UnitInGameState(state).UndoAction(action);
            }
            else if (type == typeof(DemoralizeAction))
            {
                action.UnitInGameState(state).UndoAction(action);
            }
            else if (type == typeof(EndTurnAction))
            {
                UndoEndTurnAction((EndTurnAction)action);
            }
            else if (type == typeof(EnterAction))
            {
                state.Map.UndoAction(action);
            }
            else if (type == typeof(ExitAction))
            {
                state.UndoExitAction((ExitAction)action);
            }
            else if (type == typeof(HitAction))
            {
                action.UnitInGameState(state).UndoAction(action);
            }
            else if (type == typeof(MoveAction))
            {
                state.Map.UndoAction(action);
            }
            else if (type == typeof(MovementTurnAction))
            {
                UndoMovementTurnAction((MovementTurnAction)action);
            }
            else if (type == typeof(NewTurnAction))
            {
                UndoNewTurnAction((NewTurnAction)action);
            }
            else if (type == typeof(OptOutOfCombatAction))
            {
                UndoOptOutOfCombatAction((OptOutOfCombatAction)action);
            }
            else if (type == typeof(PhaseChangeAction))
            {
                UndoPhaseChangeAction((PhaseChangeAction)action);
            }
            else if (type == typeof(RallyAction))
            {
                action.UnitInGameState(state).UndoAction(action);
            }
            else if (type == typeof(RetreatChoiceAction))
            {
                //ignore
            }
            else if (type == typeof(RetreatAction))
            {
                state.Map.UndoAction(action);
            }
            else if (type == typeof(ShatterAction))
            {
                state.Map.UndoShatterAction((ShatterAction)action);
            }
            else
            {
                throw new ArgumentException("Cannot undo action: " + action);
            }
            Action.CurrentAction = null;
        }

        /// <summary>
        /// After the map undo, the full advance list is pruned to advances still possible, and a
        /// fresh copy of it becomes the open list. An advance that AdvanceAfterCombat pruned once
        /// it was used therefore comes back when its move is undone, if the map allows it again.
        /// </summary>
        public void UndoAdvanceAction(AdvanceAction anAction)
        {
            this.state.Map.UndoAction(anAction);
            SerializableObject arrSObj=null;
            if (state.Phase["allAdvanceOpportunities"] != null)
            {
                arrSObj = (SerializableObject) state.Phase["allAdvanceOpportunities"];
				arrSObj.myAdvances.RemoveAll(x => !x.IsPossible(state.Map));
                state.Phase["advanceOpportunities"] = new List<Map.Advance>(arrSObj.myAdvances);

            }
        }
        
        public void UndoApproachFireAction(ApproachFireAction anAction)
        {
        }

        public void UndoAttackAction(AttackAction anAction)
        {
        }

        public void UndoBombardmentAction(BombardmentAction anAction)
        {
        }

		/// <summary>
		/// A unit-only choice (space -1) changed nothing, so it returns at once. For a target
		/// choice, the expected demoralization shown for the target is lowered by bombarder
		/// strength times (hit chance + 1) over ten, rounded and capped at the target's strength.
		/// The hit chance is DetermineChanceToHit plus the distance modifier. Example: strength 4
		/// and chance 5 give 4*6/10 = 2.4, so 2 is taken off.
		/// </summary>
		public void UndoBombardmentChoiceAction(BombardmentChoiceAction anAction)
		{
            if (anAction.BombardingSpace == -1)
            {
                return;
            }
            // Flags the combat view so it redraws the bombardment display.
            CombatView.dirtyUndoBombardment = true;

		    var bombarder = anAction.unit;
            Debug.LogError(anAction.BombardingSpace + "      " + bombarder.Commander);

            var target = UnityMain.mapper.game.state.Map.hexToUnit[anAction.BombardingSpace];
            int distance =
                UnityMain.mapper.game.State.Map.Hexgrid.DistanceBetweenHexes(bombarder.CurrentHex, target.CurrentHex);
            int shots = 0;
            int chance = UnityMain.mapper.game.State.Map.DetermineChanceToHit(bombarder, target, AttackType.Bombardment);
            int dist = Rules.Instance.GetBombardmentModifier(distance, chance);
            int bombarderChanceToHit = chance + dist;
			
            int demoralized = Mathf.RoundToInt(bombarder.Strength*(float) (bombarderChanceToHit + 1)/10);
            if (demoralized > target.Strength)
            {
                demoralized = target.Strength;
            }
            target.ExpectedDemoralizationsFromBombardment -= demoralized;
        }


		public void UndoCombatStageChangeAction(CombatStageChangeAction anAction)
		{
		}

		/// <summary>
		/// Rebuilds the same marker as DoCombatTurnAction so the marker store can match and unpull
		/// it, then restores a spent initiative to the faction that played it.
		/// </summary>
		public void UndoCombatTurnAction(CombatTurnAction anAction)
		{
            Marker marker = new Marker(anAction.Faction, null, anAction.InvokedInitiative);
            this.state.Markers.UnpullMarker(marker);
            if (anAction.InvokedInitiative)
            {
                this.state.Markers.Initiative = anAction.Faction;
            }
		}

		/// <summary>
		/// Restores the in-progress defaults, whatever outcome the action carried.
		/// </summary>
		public void UndoEndTurnAction(EndTurnAction anAction)
		{
            this.state.WinnerFaction = Formation.FactionType.Neutral;
            this.state.Victory = VictoryType.StillInProgress;
		}

		public void UndoMovementTurnAction(MovementTurnAction anAction)
		{
            Marker marker = new Marker(Formation.FactionType.Neutral, anAction.Formation, false);
            this.state.Markers.UnpullMarker(marker);
		}

		/// <summary>
		/// Raised on this game's own handler rather than the listener, and always with NewDay
		/// false, so an undo never shows a day start.
		/// </summary>
		public void UndoNewTurnAction(NewTurnAction anAction)
		{
            this.state.UndoAction(anAction);
			TurnStartedEvent(this, new TurnStartedEventArgs(this.state, anAction.Turn, false, anAction));
		}

		public void UndoOptOutOfCombatAction(OptOutOfCombatAction anAction)
		{
		}

		/// <summary>
		/// Puts back the phase recorded in the action, reversing DoPhaseChangeAction.
		/// </summary>
		public void UndoPhaseChangeAction(PhaseChangeAction anAction)
		{
            this.State.Phase.SetPhase(anAction.OldPhase);
		}

        #endregion // IActionHandler members

        #region Private Helper Methods
        /// <summary>
        /// Wires the file reader and writer and every query callback from the controller. It must
        /// run before RunGame, because PerformPhaseQuery invokes these callbacks without checking
        /// them.
        /// </summary>
        public void AttachGameController(IGameController controller)
        {
            FileIO.Instance.ReadFileMethod = controller.ReadFileText;
            FileIO.Instance.WriteFileMethod = controller.WriteFileText;
            this.Yield = controller.Yield;
            this.SelectUnitForMove = controller.SelectUnitForMove;
            this.SelectHexForMove = controller.SelectHexForMove;
            this.SelectUnitForBombardment = controller.SelectUnitForBombardment;
            this.SelectHexForBombardment = controller.SelectHexForBombardment;
            this.SelectUnitForAdvance = controller.SelectUnitForAdvance;
            this.SelectHexForAdvance = controller.SelectHexForAdvance;
            this.SelectUnitForAttackerRetreat = controller.SelectUnitForAttackerRetreat;
            this.SelectUnitForOptOutOfCombat = controller.SelectUnitForOptOutOfCombat;
            this.PlayCombatInitiative = controller.PlayCombatInitiative;
        }

        /// <summary>
        /// Subscribes the view to every game event; GameAsync maps to the view's AsyncTurn. Since
        /// notifications are raised on EventListener, a view hears them only when it is attached to
        /// the game set as listener.
        /// </summary>
        public void AttachGameView(IGameView view)
		{
			this.CombatEnded += view.CombatEnded;
			this.ScenarioLoaded += view.ScenarioLoaded;
			this.TurnStarted += view.TurnStarted;
			this.DayStarted += view.DayStarted;
			this.MarkerPulled += view.MarkerPulled;
			this.ActiveFactionChanged += view.ActiveFactionChanged;
			this.EngagementSelected += view.EngagementSelected;
			this.UnitSelectedForMovement += view.UnitSelectedForMovement;
			this.UnitSelectedForRally += view.UnitSelectedForRally;
			this.UnitSelectedForHeal += view.UnitSelectedForHeal;
			this.SpaceSelectedForMovement += view.SpaceSelectedForMovement;
			this.UnitApproachFired += view.UnitApproachFired;
			this.UnitAttacked += view.UnitAttacked;
			this.UnitMoved += view.UnitMoved;
			this.UnitRetreated += view.UnitRetreated;
			this.UnitSelectedForAttackerRetreat += view.UnitSelectedForAttackerRetreat;
			this.UnitSelectedForAttackerOptOut += view.UnitSelectedForAttackerOptOut;
			this.OwnershipChanged += view.OwnershipChanged;
			this.CombatStageChanged += view.CombatStageChanged;
			this.UnitSelectedForAdvance += view.UnitSelectedForAdvance;
			this.SpaceSelectedForAdvance += view.SpaceSelectedForAdvance;
			this.UnitAdvanced += view.UnitAdvanced;
			this.UnitSelectedForBombardment += view.UnitSelectedForBombardment;
			this.SpaceSelectedForBombardment += view.SpaceSelectedForBombardment;
			this.UnitBombarded += view.UnitBombarded;
			this.UnitHit += view.UnitHit;
			this.UnitDemoralized += view.UnitDemoralized;
			this.UnitLosses += view.UnitLosses;
			this.UnitShattered += view.UnitShattered;
			this.PhaseChanged += view.PhaseChanged;
			this.Resync += view.Resync;
			this.UnitRallied +=view.UnitRallied;
			this.GameOver += view.GameOver;
			this.UndoEnterMove += view.UndoEnterMove;
			this.DebugTakeScreenShot += view.DebugTakeScreenShot;
			this.GameAsync += view.AsyncTurn;
			this.VictoryChecked += view.VictoryChecked;
			this.ReadOut += view.ReadOut;
			this.DebugLog += view.DebugLog;
            this.CombatStarted += view.CombatStarted;
		}
		private void VerifyCallbacks()
		{
		}

		private void VerifyEvents()
		{
		}

        /// <summary>
        /// Static and thread-static underneath: it sets the listener for the calling thread,
        /// whichever instance it is called on.
        /// </summary>
        public void SetEventListener(Game game)
        {
            Game.EventListener = game;
        }

        /// <summary>
        /// New game id and two states loaded separately from the same scenario file: the live one
        /// and the multiplayer one.
        /// </summary>
        public void InitializeGame(string scenarioFilename, Formation.FactionType initiatingPlayerFaction)
        {
            Debug.LogError("initialize game 1");

			this.VerifyCallbacks();
			this.VerifyEvents();
			this.gameGuid = Guid.NewGuid();
			this.state = new veltatia.GameState(scenarioFilename, initiatingPlayerFaction);
			this.stateMP = new veltatia.GameState(scenarioFilename, initiatingPlayerFaction);
        }

        /// <summary>
        /// Like the filename overload, but the scenario comes from the meta data, and the same meta
        /// object is then shared by both states.
        /// </summary>
        public void InitializeGame(GameMeta gameMeta, Formation.FactionType initiatingPlayerFaction)
        {
            this.VerifyCallbacks();
            this.VerifyEvents();
            this.gameGuid = Guid.NewGuid();
            this.state = new veltatia.GameState(gameMeta.ScenarioFile, initiatingPlayerFaction);
            this.stateMP = new veltatia.GameState(gameMeta.ScenarioFile, initiatingPlayerFaction);
            state.Meta = gameMeta;
            stateMP.Meta = gameMeta;
        }

        /// <summary>
        /// Uses the given state as both the live and the multiplayer state (the same object, not a
        /// copy). Assigning through the State setter means initialState must not be null.
        /// </summary>
        public void InitializeGame(GameState initialState)
        {
            Debug.LogError("initialize game 3");
            this.VerifyCallbacks();
            this.VerifyEvents();
            this.gameGuid = Guid.NewGuid();
            this.State = initialState;
			this.stateMP = initialState;
        }

        public void ReInitializeGame()
        {
			VerifyCallbacks();
			VerifyEvents();
		}

		/// <summary>
		/// Only when user prefs give the game type as single player is the save loaded and a phase
		/// restore started. Any other type just reinitialises and keeps the current state.
		/// </summary>
		public void ResumeGame(string saveFile)
		{
			if (UserPrefs.GetString("Game Type", string.Empty) == "Single Player") {
				this.LoadGame (saveFile);
				this.state.BeginPhaseRestore ();
			}
			this.ReInitializeGame();
		}

		/// <summary>
		/// Deletes the autosave file and sets the Autosave pref to -1; SaveGame() sets it back to
		/// 1.
		/// </summary>
		public void DeleteAutoSave()
		{
			WBAB.GameStateXML.DeleteXML("Autosave.veltatia");
			UserPrefs.SetInt ("Autosave", -1);
		}

		public void SaveGame()
		{
			UserPrefs.SetInt ("Autosave", 1);
			this.SaveGame("Autosave.veltatia");
		}

		public void SaveGame(string saveFile)
		{
			 this.SaveGameWithName(saveFile);
		}

		/// <summary>
		/// Stamps the UTC save time into the meta data before serializing, so the file carries its
		/// own timestamp.
		/// </summary>
		private void SaveGameWithName(string filename)
		{
			this.state.Meta.LastUpdated = System.DateTime.UtcNow;

			string toSave = WBAB.GameStateXML.SerializeObject(this.state, "veltatia.GameState");
			WBAB.GameStateXML.CreateXML(filename, toSave);
		}

		/// <summary>
		/// Rebuilds the state from the XML save and prepares a mid-phase resume. The loaded phase
		/// is copied into RestorePhaseState, which MainGameLoop and PerformPhaseQuery follow until
		/// the matching query completes the restore. The map is pointed back at the new state
		/// before cleanup. Outside multiplayer, the loaded game starts with an empty, committed
		/// action list.
		/// </summary>
		private void LoadGame(string filename)
		{
			string serializedString = FileIO.Instance.ReadFile(filename);
			serializedString = WBAB.GameStateXML.LoadXML(filename);
			this.state = (GameState)WBAB.GameStateXML.DeserializeObject(serializedString, "veltatia.GameState");
            state.RestorePhaseState = new PhaseState(state.Phase);
			state.Map.SetGameState(state);

			state.CleanupLoadedGameState();

			state.Meta.SaveName = filename;
            // Logs the saved open advances so a resumed Advance phase can be checked against them.
            SerializableObject arrSObj;
            arrSObj = (SerializableObject) state.Phase["advanceOpportunities"];
            if (arrSObj != null)
            {
                foreach (Map.Advance a in arrSObj.myAdvances)
                    UnityEngine.Debug.Log("Advance: " + a);
            }

            if (!UnityMain.IsMPGame)
            {
                state.Actions.Clear();
                state.CommitActions();
            }
            
         }

        /// <summary>
        /// Raises ScenarioLoaded at most once per game. It shares isScenarioLoaded with RunGame, so
        /// the two never both announce the scenario.
        /// </summary>
        public void LoadScenarioMultiplayer()
        {
            if (EventListener != null && !this.isScenarioLoaded)
            {
                this.isScenarioLoaded = true;
                EventListener.ScenarioLoadedEvent(this, new ScenarioLoadedEventArgs(this.state, state.Meta.ScenarioName, this.state.Scenario.MapFile, true));
            }
        }

		/// <summary>
		/// Blocks the calling thread for the whole game. The hit and advance caches are reset, the
		/// scenario is announced once, and MainGameLoop runs until GameEnded. With DEBUG_actions, a
		/// DeepCopy check runs before the loop and TestActions after it.
		/// </summary>
		public void RunGame()
		{
			if (this.state == null)
			{
				throw new InvalidOperationException("You must call InitializeGame before calling StartNewGame()");
			}

			this.attackHits = new Dictionary<KeyValuePair<Unit, Unit>, int>();
			this.attackHitsAppr = new Dictionary<KeyValuePair<Unit, Unit>, int>();
			this.advanceOpportunities = new Dictionary<Map.Engagement, List<Map.Advance>>();

            // A new multiplayer game starts its second state as a deep copy of the live one.
            if (NewMultiplayerGame)
            {
                this.StateMP = this.State.DeepCopy();
            }

            // Not announced while replays run; LoadScenarioMultiplayer can announce it instead.
            if (EventListener != null && !this.isScenarioLoaded && !UnityMain.RunningReplays)
			{
				this.isScenarioLoaded = true;
				EventListener.ScenarioLoadedEvent(this, new ScenarioLoadedEventArgs(this.state, state.Meta.ScenarioName, this.state.Scenario.MapFile, true));
			}

			if (DEBUG_actions)
			{
				// Action.testMode stays on for the whole game loop and is switched off again
				// before TestActions runs.
				Action.testMode = true;
				var grandCopy = this.state.DeepCopy();

				Utilities.DebugAssert(grandCopy.EqualsGameState(this.state), "DeepCopy failed");
			}

			this.MainGameLoop();

            if (DEBUG_actions)
			{
				System.GC.Collect();
				Action.testMode = false;
				this.TestActions();
			}
		}

		public string CurrentQueryType()
		{
			return this.state.Phase.Query.ToString();
		}
		/// <summary>
		/// Prefers the phase being restored from a save over the live one, the same choice the
		/// phase switch in MainGameLoop makes.
		/// </summary>
		public string CurrentStateType()
		{
            return (state.RestorePhaseState != null ? state.RestorePhaseState.Phase : state.Phase.Phase).ToString();

		}

		/// <summary>
		/// The outer loop runs turns; the inner loop runs phases until the marker pool is spent in
		/// CombatInitiative. Each phase routine returns false after SaveAndQuit, and the case then
		/// breaks without changing phase, so the loop stops on GameEnded or spins while
		/// isWaitingForMP holds. On success, Movement leads back to CombatInitiative, and
		/// Bombardment leads through AttackerRetreat to OptionalCombat. Combat and Advance then
		/// either enter Advance again or reset the combat through ResetAfterCombat.
		/// </summary>
		private void MainGameLoop()
		{
			start = System.DateTime.Now;
			marker = null;

			// Starts the phase record afresh before a saved marker is taken from the restore
			// state.
			state.Phase.NewPhase();

            // A resumed game takes its active marker from the saved phase instead of pulling one.
            if(state.RestorePhaseState != null)
			    marker = (Marker)state.RestorePhaseState["marker"];

            // Waits here until UnityMain.RunningReplays is cleared elsewhere. Both loops below
            // also skip work while replays run or a multiplayer reply is awaited.
            while (UnityMain.RunningReplays)
            {
            }

            if (UnityMain.IsMPGame)
            {
                FormationManager.RefreshCombatAfterReplays = true;
            }
			while (!this.GameEnded)
			{
                if (this.isWaitingForMP || UnityMain.RunningReplays)
                {
                    continue;
                }
                // A new turn starts only when no restore is pending, the pool is empty and no
                // marker is waiting to be re-run.
                if (state.RestorePhaseState == null)
                {
                    if (state.Markers.RemainingMarkerCount <= 0
                        && !mustRunLastMarker)
                    {
                        this.StartTurn();
                    }
                }
				while (!this.GameEnded)
				{
                    if (this.isWaitingForMP || UnityMain.RunningReplays)
                    {
                        continue;
                    }

                    // End of the turn's activations. Each unit returned by LogRestedUnits gets a
                    // heal attempt, and successes are shown to the view. The inner loop then ends
                    // and EndTurn evaluates victory.
                    if (state.Markers.RemainingMarkerCount <= 0 && state.Phase.Phase == PhaseType.CombatInitiative
                        && !mustRunLastMarker && state.RestorePhaseState == null)
                    {
                        List<Unit> shatteredUnits = state.LogRestedUnits();
                        foreach (Unit shatteredUnit in shatteredUnits)
                        {
                            var healTest = shatteredUnit.Heal();
                            if (healTest)
                            {
                                this.UnitSelectedForHealEvent(this,
                                    new UnitSelectedForHealEventArgs(this.state, shatteredUnit));
                            }
                        }

                        break;
                    }

                    // A re-run marker is always handled as a combat-initiative step, whatever
                    // phase was current.
                    if (mustRunLastMarker)
				    {
				        state.Phase.Phase = PhaseType.CombatInitiative;
				    }
					switch (this.state.RestorePhaseState != null ? this.state.RestorePhaseState.Phase : this.state.Phase.Phase)
					{
						case PhaseType.CombatInitiative:
						    Formation.FactionType initiative = Formation.FactionType.Neutral;
                            // Initiative stays Neutral unless its holder chooses to play it. A
                            // false result means the reply was Quit or Async, so nothing is
                            // pulled.
                            bool res = this.QueryCombatInitiative(out initiative);
					        if(!res)
					        {
					            break;
					        }
							bool combatPhase = false;
						    // Pulls markers until one is useful: a combat marker, or a movement
						    // marker whose formation can still move. A useless marker is logged
						    // and the next one is pulled. The loop also stops when the pool runs
						    // out.
						    do
						    {
						        if (!mustRunLastMarker)
						        {
						            if (this.state.Markers.RemainingMarkerCount > 0)
						            {
						                this.marker = this.PullMarker(this.state.Dice, initiative);
						            }
									else
									{
										// An empty pool with nothing to re-run drops any restore
										// and leaves the pull loop. On the next pass the inner
										// loop sees the empty pool and ends the turn.
										Debug.LogError("^^^^ Error: no more markers remaining!");
										mustRunLastMarker = false;
										state.RestorePhaseState = null;
										break;
									}
						        }
                                else
                                {
                                    // Re-running a stored marker skips the pull. The controller
                                    // refreshes its queries, and the marker counts as useful.
                                    UnityMain.Instance.gameController.RefreshQueries();
                                    combatPhase = true;
                                }

                                mustRunLastMarker = false;
                                
						        if (state.IsPlayerTurn())
						        {
						            Cheats.AlternateCursor = false;
						        }
						        // Combat activation: approach fires are saved, defending cavalry
						        // may skirmish away, and the phase moves to Bombardment. A warning
						        // is shown when the attacker has neither engagements nor units
						        // able to bombard.
						        if (this.marker.CombatFaction != Formation.FactionType.Neutral)
						        {
						            combatPhase = true;
									this.state.Map.SavePreCombatApproachFires();
									this.DefenderCavalryRetreat(this.marker.CombatFaction, this.state.Dice);
									this.ChangePhase(PhaseType.Bombardment);
							        if (state.Map.DetermineEngagements(CombatRoundType.First, this.marker.CombatFaction)
							                .Count == 0 &&
							            state.UnitIDs(this.BombardmentUnitsAvailable(this.marker.CombatFaction)).Count == 0)
							        {
							            WarningMessages.Show();
							        }

						        }
                                else if (this.state.FormationHasMovableUnits(this.marker.Formation))
						        {
						            // Movement activation for a formation that still has a unit
						            // able to move.
						            combatPhase = true;
						            this.ChangePhase(PhaseType.Movement);
						        }

						        if (!combatPhase && state.Markers.RemainingMarkerCount > 0)
						        {
						            UnityEngine.Debug.Log("Marker " + this.marker + " not useful.");

						        }
						    } while (!combatPhase && this.state.Markers.RemainingMarkerCount > 0);
						    break;

                        case PhaseType.Movement:
						    // The formation comes from the current marker. A false result means
						    // the game saved and quit mid-movement.
						    if (!this.ResolveMovement(this.marker.Formation))
						    {
						        break;
						    }
						    this.ChangePhase(PhaseType.CombatInitiative);
						    break;

                        case PhaseType.Bombardment:
						    // Bombardment, then the attacker's voluntary retreats, then the
						    // opt-out choices, each advancing the phase only on success.
						    if (!this.AttackerBombardment(this.marker.CombatFaction, this.state.Dice))
						    {
						        break;
						    }
						    this.ChangePhase(PhaseType.AttackerRetreat);
						    break;

                        case PhaseType.AttackerRetreat:
						    if (!this.AttackerRetreatOption(this.marker.CombatFaction, this.state.Dice))
						    {
						        break;
						    }
						    this.ChangePhase(PhaseType.OptionalCombat);
						    break;

                        // After the opt-outs, the first round of combat is fought.
                        // PerformCombatRound itself either moves to Advance or resets the combat,
                        // so no ChangePhase follows here.
                        case PhaseType.OptionalCombat:
						    if (!this.AttackerOptOut(this.marker.CombatFaction, this.state.Dice))
						    {
						        break;
						    }
						    this.PerformCombat(this.marker.CombatFaction, this.state.Dice);

						    
						    break;

                        // After the advances, combat is fought again on re-derived engagements. A
                        // second round is chosen only when EnableSecondCombat is on and the stored
                        // isFirstRoundCombat flag is false; otherwise another first round is
                        // fought. mustEndCombat is set so the round ends the combat unless it
                        // offers new advances.
                        case PhaseType.Advance:
						    if (!this.AdvanceAfterCombat())
						    {
						        break;
						    }
						    CombatRoundType crt;
                            SerializableObject round = (SerializableObject)state.Phase["isFirstRoundCombat"];
						    crt = CombatRoundType.First;
						    if (Development.EnableSecondCombat && !round.myBool)
                            {
                                crt = CombatRoundType.Second;
                            }
                            CombatView.ResetCombatArrows();
                            mustEndCombat = true;

                            PerformCombatRound (this.marker.CombatFaction, this.state.Dice, crt, true);

						    break;

						// Any phase without a case here is treated as an error.
						default:
							throw new InvalidOperationException("Neutral phase");

                    }

                    // Cleared after every pass of the switch, including one that broke early, so a
                    // stored marker is re-run only once.
                    mustRunLastMarker = false;
				}
				if (!this.GameEnded)
				{
					this.EndTurn();
				}

			}
		}

		/// <summary>
		/// Asks the controller callback for the current query, reading the options from state.Phase
		/// and writing the answer back as selectedUnit (a unit ID, or -1 for none), selectedSpace
		/// or playInitiative. An Invalyd reply repeats the question. A Replay reply undoes and
		/// redoes the replay actions, then asks again. A pending restore whose saved query matches
		/// the current one is completed first, so a resumed game carries on from that question.
		/// </summary>
		private ControllerReply PerformPhaseQuery()
		{
			if(this.state.RestorePhaseState != null && this.state.RestorePhaseState.Query == this.state.Phase.Query)
			{
				this.state.CompletePhaseRestore();
			}
			Unit selectedUnit;
			int selectedSpace;
			var reply = ControllerReply.Invalyd;
			while (reply == ControllerReply.Invalyd)
			{
				switch (this.state.Phase.Query)
				{
					case QueryType.SelectUnitForMove:
						reply = this.SelectUnitForMove(this.state, (List<int>) this.state.Phase["unitsAvailable"], out selectedUnit);
						// A null unit is stored as -1 so PhaseSelectedUnit can tell that nothing
						// was picked.
						if (selectedUnit == null)
						{
							this.state.Phase["selectedUnit"] = -1;
						}
						else
						{
							this.state.Phase["selectedUnit"] = selectedUnit.ID;
						}

						break;

					case QueryType.SelectHexForMove:
						reply = this.SelectHexForMove(this.state, (List<int>) this.state.Phase["spacesAvailable"], out selectedSpace);
						this.state.Phase["selectedSpace"] = selectedSpace;
						break;

					case QueryType.SelectUnitForBombardment:
						reply = this.SelectUnitForBombardment(this.state, (List<int>) this.state.Phase["unitsAvailable"], out selectedUnit);
						if (selectedUnit == null)
						{
							this.state.Phase["selectedUnit"] = -1;
						}
						else
						{
							this.state.Phase["selectedUnit"] = selectedUnit.ID;
						}

						break;

					case QueryType.SelectHexForBombardment:
						reply = this.SelectHexForBombardment(this.state, (List<int>) this.state.Phase["spacesAvailable"], out selectedSpace);
						this.state.Phase["selectedSpace"] = selectedSpace;
						break;

					case QueryType.SelectUnitForAdvance:
						reply = this.SelectUnitForAdvance(this.state, (List<int>) this.state.Phase["unitsAvailable"], out selectedUnit);
						if (selectedUnit == null)
						{
							this.state.Phase["selectedUnit"] = -1;
						}
						else
						{
							this.state.Phase["selectedUnit"] = selectedUnit.ID;
                        }
						break;

					case QueryType.SelectHexForAdvance:
						reply = this.SelectHexForAdvance(this.state, (List<int>) this.state.Phase["spacesAvailable"], out selectedSpace);
						this.state.Phase["selectedSpace"] = selectedSpace;
						break;

                    case QueryType.PlayCombatInitiative:
						bool playInitiative;
						reply = this.PlayCombatInitiative(this.state, out playInitiative);
						this.state.Phase["playInitiative"] = playInitiative;
						break;

					case QueryType.SelectUnitForAttackerRetreat:
						reply = this.SelectUnitForAttackerRetreat(this.state, (List<int>) this.state.Phase["unitsAvailable"], out selectedUnit);
						if (selectedUnit == null)
						{
							this.state.Phase["selectedUnit"] = -1;
						}
						else
						{
							this.state.Phase["selectedUnit"] = selectedUnit.ID;
						}

						break;

					case QueryType.SelectUnitForOptOutOfCombat:
						reply = this.SelectUnitForOptOutOfCombat(this.state, (List<int>) this.state.Phase["unitsAvailable"], out selectedUnit);
						if (selectedUnit == null)
						{
							this.state.Phase["selectedUnit"] = -1;
						}
						else
						{
							this.state.Phase["selectedUnit"] = selectedUnit.ID;
						}

						break;
                    
                    default:
						throw new System.ArgumentException("Neutral Phase State");
                }

				// After a replay the reply is reset to Invalyd, so the same question is asked
				// again on the restored state.
				if (reply == ControllerReply.Replay)
				{
					this.Replay();
					reply = ControllerReply.Invalyd;
				}
            }
            return reply;
		}
        

		/// <summary>
		/// Undo runs newest first so each action meets the state it produced. The view is resynced
		/// on the rolled-back state, and the same actions are then applied again oldest first,
		/// leaving the state as before.
		/// </summary>
		public void Replay()
		{
			var undone = State.GetReplayActions();
            for (int i = undone.Count - 1; i >= 0; i--)
            {
				this.UndoAction(undone[i]);
            }

			if(EventListener != null)
				EventListener.ResyncEvent(this, new ResyncEventArgs(this.state));

			for (int i = 0; i < undone.Count; i++)
			{
				this.DoAction(undone[i]);
			}
        }

        /// <summary>
        /// Applies a new turn through the state's replay path, with no TurnStarted notification and
        /// no recorded action.
        /// </summary>
        public void StartTurnFromReplay()
        {
            NewTurnAction action = this.state.StartNewTurn();
            this.state.DoNewTurnActionFromReplay(action);
        }


        /// <summary>
        /// The new turn is applied before it is recorded, as most callers here do.
        /// </summary>
        public void StartTurn()
        {
            NewTurnAction action = this.state.StartNewTurn();
            this.DoAction(action);
            RecordAction(action);
        }

        /// <summary>
        /// Debug check of the action history. After a save and a deep-copy check, every recorded
        /// action is undone newest first and redone oldest first, and victory points and the whole
        /// state must match. Then each action, newest first, is undone, redone and compared with a
        /// copy taken just before (EnterAction is not compared), and finally undone again, leaving
        /// the game at the start of its history. Any exception takes a screenshot and is rethrown.
        /// </summary>
        private void TestActions()
		{
			this.SaveGame("AfterSmoke");
			float usaVP = 0.0f;
			float csaVP = 0.0f;
			if (Game.DEBUG_actions)
			{
				usaVP = this.state.EvaluateVictoryPoints(Formation.FactionType.CSA);
				csaVP = this.state.EvaluateVictoryPoints(Formation.FactionType.USA);
			}
			this.state.Actions.DebugLog();

			var grandCopy = this.state.DeepCopy();
			Utilities.DebugAssert(grandCopy.EqualsGameState(this.state), "DeepCopy failed");
			if (Game.DEBUG_actions)
			{
				//undo loop
				for (int i = this.state.Actions.Count - 1; i >= 0; i--)
				{
					Action action = this.state.Actions[i];
					this.UndoAction(action);
				}
				//do loop
				for (int i = 0; i < this.state.Actions.Count; i++)
				{
					Action action = this.state.Actions[i];
					this.DoAction(action);
				}

				// at this point, we should be as we were
				Utilities.DebugAssert(usaVP == this.state.EvaluateVictoryPoints(Formation.FactionType.CSA), "usaVP different");
				Utilities.DebugAssert(csaVP == this.state.EvaluateVictoryPoints(Formation.FactionType.USA), "csaVP different");
				Utilities.DebugAssert(grandCopy.EqualsGameState(this.state), "undo/do sequence failed");
			}
			this.state.Actions.DebugLog();
			System.Console.WriteLine();

			this.SaveGame("AfterUndoRedo");

			// now undo/redo actions
			try
			{
				for (int i = this.state.Actions.Count - 1; i >= 0; i--)
				{
					grandCopy = this.state.DeepCopy();
					Action action = this.state.Actions[i];
					this.UndoAction(action);
					this.DoAction(action);
					if (action.GetType() != typeof(EnterAction))
					{
						Utilities.DebugAssert(grandCopy.EqualsGameState(this.state), "undo/do failed for " + action);
					}
					this.UndoAction(action);
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("UndoRedo Exception: " + ex);
				if(EventListener != null)
					EventListener.DebugScreenShotEvent(this, new DebugScreenShotArgs(this, "screen-exception.png"));
				throw;
			}
		}

        /// <summary>
        /// The initiative holder is asked only when it is the active faction and its combat marker
        /// is still in the pool. A yes sets initiative to that faction. The answer is read from the
        /// phase before the reply is checked for Quit or Async.
        /// </summary>
        private bool QueryCombatInitiative(out Formation.FactionType initiative)
        {
            initiative = Formation.FactionType.Neutral;
            if (this.state.ActiveFaction == this.state.Markers.Initiative)
            {
                if (this.state.Markers.CombatMarkers.Contains(this.state.Markers.Initiative))
                {
                    state.Phase.Query = QueryType.PlayCombatInitiative;
                    ControllerReply reply = this.PerformPhaseQuery();
                    SerializableObject playProps = (SerializableObject)state.Phase["playInitiative"];
                    if (playProps.myBool)
                    {
                        initiative = this.state.Markers.Initiative;
                    }
                    if (reply == ControllerReply.Quit || reply == ControllerReply.Async)
                    {
                        this.SaveAndQuit(reply);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With initiative set, the holder's combat marker is taken directly. Otherwise a random
        /// marker is drawn; if it is the initiative holder's own marker while that faction is
        /// active and its combat marker is still listed, the holder is asked whether to play
        /// initiative, and a yes swaps the draw for InvokeInitiative. The turn action is then
        /// recorded, applied and committed, and the marker is stored in the phase for restores.
        /// </summary>
        private Marker PullMarker(Dice dice, Formation.FactionType initiative)
        {
            Marker pulledMarker;
            bool invokedInitiative = false;
            Action turnAction;
            if (initiative != Formation.FactionType.Neutral)
            {
                pulledMarker = this.state.Markers.InvokeInitiative();
                invokedInitiative = true;
            }
            else
            {
                pulledMarker = this.state.Markers.PullRandomMarker();
                if (pulledMarker.Faction == this.state.Markers.Initiative
                    && this.state.Markers.CombatMarkers.Contains(this.state.Markers.Initiative)
                    && this.state.ActiveFaction == pulledMarker.Faction)
                {
                    state.Phase.Query = QueryType.PlayCombatInitiative;
                    this.PerformPhaseQuery();
                    SerializableObject playProps = (SerializableObject)state.Phase["playInitiative"];
                    if (playProps.myBool)
                    {
                        pulledMarker = this.state.Markers.InvokeInitiative();
                        invokedInitiative = true;
                    }
                }
            }

            bool isMovementMarker = false;
            if (pulledMarker.CombatFaction != Formation.FactionType.Neutral)
            {
                turnAction = new CombatTurnAction(pulledMarker.CombatFaction, invokedInitiative);
            }
            else
            {
                bool hasMovableUnits = this.state.FormationHasMovableUnits(pulledMarker.Formation);
                // A movement marker is expected to carry a formation; one without is only logged.
                if (pulledMarker.Formation == null)
                {
                    Debug.LogError("Error: movement marker but no Formation: " + pulledMarker.CombatFaction);
                }
                turnAction = new MovementTurnAction(pulledMarker.Formation, hasMovableUnits);
                isMovementMarker = true;
            }
            this.RecordAction(turnAction);
            this.DoAction(turnAction);
            this.state.CommitActions();
            state.Phase["marker"] = pulledMarker;
            // At night, a movement marker first rallies its formation's shattered units, then
            // activates the faction if any unit can move.
            if (isMovementMarker && this.state.TurnType == HourType.Night)
            {
                this.RallyShatteredUnits(pulledMarker.Formation);
                if (this.state.FormationHasMovableUnits(pulledMarker.Formation))
                {
                    this.SetActiveFaction(pulledMarker.Formation.Faction);
                }
            }
            return pulledMarker;
        }

        /// <summary>
        /// The switch is made only when the wanted faction differs, and the view is told when a
        /// listener exists.
        /// </summary>
        private void SetActiveFaction(Formation.FactionType faction)
        {
            if (faction != this.state.ActiveFaction)
            {
                this.state.SwitchActiveFaction();
                if (EventListener != null)
                {
                    ActiveFactionChangedEvent(this, new ActiveFactionChangedEventArgs(this.state, this.state.ActiveFaction));
                }
            }
        }

        /// <summary>
        /// Same switch as SetActiveFaction, but without notifying the view.
        /// </summary>
        public void SetActiveFactionNow(Formation.FactionType faction)
        {
            if (faction == this.state.ActiveFaction)
            {
                return;
            }
            this.state.SwitchActiveFaction();
        }

        /// <summary>
        /// Before a combat activation, each defending cavalry or cavalry-artillery unit inside an
        /// enemy zone of control may skirmish away. A unit is skipped when one of its ZOC enemies
        /// is an attacking CavalryUnit; cavalry artillery does not count for this. A passed morale
        /// check, unless OverrideCavalryRetreat is set, gives the unit hostile hexes and a place in
        /// a voluntary retreat. The view gets a SCREENED or ENGAGED text either way. All retreats
        /// run together after the scan, and the actions are committed.
        /// </summary>
        public void DefenderCavalryRetreat(Formation.FactionType attacker, Dice dice)
        {
            List<Unit> retreatingUnits = new List<Unit>();
            foreach (Unit unit in this.state.Map.UnitsInPlay)
            {
                if (!(unit is CavalryUnit || unit is CavalryArtilleryUnit))
                {
                    continue;
                }
                if (unit.Formation.Faction == attacker)
                {
                    continue;
                }
                Unit defender = unit;
                IEnumerable<Unit> enemiesExertingZOC = this.state.Map.UnitsExertingZOC(this.state.Map.UnitLocation(defender));
                // Only the defender's enemies count; friendly units exerting a zone there are
                // dropped.
                enemiesExertingZOC = enemiesExertingZOC.Where(x => x.Formation.Faction != defender.Formation.Faction);
                if (enemiesExertingZOC.ToList().Count <= 0)
                {
                    continue;
                }
                bool engagedByCavalry = false;
                foreach (Unit enemy in enemiesExertingZOC)
                {
                    if (enemy is CavalryUnit && enemy.Formation.Faction == attacker)
                    {
                        engagedByCavalry = true;
                        break;
                    }
                }
                if (engagedByCavalry)
                {
                    continue;
                }

                // The chance is printed as Morale plus BaseMorale followed by a literal 0, so a
                // sum of 6 reads as 60%.
                string log = defender + " attempts to skirmish. Skirmish chance: " + (defender.Morale + Rules.Instance.BaseMorale) + "0%";
                if (defender.MoraleCheck(dice.Roll0_9()) && !BuildNumber.OverrideCavalryRetreat)
                {
                    log = log + "\n" + defender + " skirmishes.";
                    this.state.Map.SetHostileHexes(defender);
                    Utilities.DebugAssert(defender.HostileHexes.Count > 0, "Must have hostile hexes to retreat from");
                    retreatingUnits.Add(defender);
                    if (UnityMain.mapper != null && CombatView.defenderCavalryRetreatTexts != null)
                    {
                        var screenedText = new CombatView.CombatText((Vector3)UnityMain.mapper.PixelForHex(defender.CurrentHex, UnityMain.mapper.game.state.Map.Hexgrid), "SCREENED", 2f, 2f);
                        CombatView.defenderCavalryRetreatTexts.Add(screenedText);
                    }
                }
                else
                {
                    log = log + "\n" + defender + " fails to skirmish.";
                    if (UnityMain.mapper != null && CombatView.defenderCavalryRetreatTexts != null)
                    {
                        var engagedText = new CombatView.CombatText((Vector3)UnityMain.mapper.PixelForHex(defender.CurrentHex, UnityMain.mapper.game.state.Map.Hexgrid), "ENGAGED", 5f, 5f);
                        CombatView.defenderCavalryRetreatTexts.Add(engagedText);
                    }
                }
                DebugLogEvent(this, new DebugLogEventArgs(log));
            }
            CombatView.dirtyDCR = true;
            if (retreatingUnits.Count > 0)
            {
                this.PerformRetreats(retreatingUnits, RetreatType.Voluntary, dice);
            }
            this.state.CommitActions();
        }

        /// <summary>
        /// Artillery or cavalry artillery of the attacker that stands outside every enemy zone of
        /// control and has at least one target.
        /// </summary>
        public List<Unit> BombardmentUnitsAvailable(Formation.FactionType attacker)
        {
            List<Unit> units = new List<Unit>();
            foreach (Unit unit in this.state.Map.UnitsInPlay)
            {
                if (unit is ArtilleryUnit || unit is CavalryArtilleryUnit)
                {
                    if (unit.Formation.Faction == attacker
                        && !this.state.Map.FactionExertsZOC(unit.Formation.EnemyFaction, this.state.Map.UnitLocation(unit))
                        && this.state.Map.GetBombardmentTargets(unit).Count > 0)
                    {
                        units.Add(unit);
                    }
                }
            }
            return units;
        }

        /// <summary>
        /// Query loop for the attacker's bombardments. Each pick records two choices: a unit choice
        /// with space -1, then a target choice that moves the unit from unitsAvailable to
        /// unitsSelected. Both are transient, so their rolls come from ExecuteTransientActions
        /// after Finished. Returns false only after SaveAndQuit.
        /// </summary>
        public bool AttackerBombardment(Formation.FactionType attacker, Dice bombardDice)
        {
            // On turns the scenario lists in CsaNoBombardTurns, CSA bombardment is skipped and the
            // phase simply succeeds.
            if (this.state.Scenario.CsaNoBombardTurns.Contains(this.state.Turn) && attacker == Formation.FactionType.CSA)
            {
                Debug.LogError("Special rule for no bombs.");
                return true;
            }
            List<int> unitsAvailable = this.state.UnitIDs(this.BombardmentUnitsAvailable(attacker));
            if (unitsAvailable.Count <= 0)
            {
                return true;
            }
            var unitsSelected = new List<int>();
            state.Phase["unitsAvailable"] = unitsAvailable;
            state.Phase["unitsSelected"] = unitsSelected;

            ControllerReply reply;
            bool finishedBombarding = false;
            while (!finishedBombarding)
            {
                state.Phase.Query = QueryType.SelectUnitForBombardment;
                reply = this.PerformPhaseQuery();
                Unit selectedUnit = this.state.PhaseSelectedUnit();
                if (reply == ControllerReply.Quit || reply == ControllerReply.Async)
                {
                    this.SaveAndQuit(reply);
                    return false;
                }
                if (reply == ControllerReply.Finished)
                {
                    finishedBombarding = true;
                    break;
                }
                // Undo at the unit question takes back the last committed bombarder: its ID
                // returns to unitsAvailable and both of its recorded choice actions are popped.
                if (reply == ControllerReply.Undo)
                {
                    if (((List<int>) state.Phase["unitsSelected"]).Count > 0)
                    {
                        int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
                        ((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
                        ((List<int>) state.Phase["unitsAvailable"]).Add(unitID);
                        state.UndoLastAction();
                        state.UndoLastAction();
                    }
                }
                else
                {
                    if (reply != ControllerReply.Selected)
                    {
                        throw new InvalidOperationException("Neutral controller reply for SelectUnitForBombardment");
                    }
                    BombardmentChoiceAction unitChoice = new BombardmentChoiceAction(selectedUnit, -1);
                    this.DoAction(unitChoice);
                    this.RecordAction(unitChoice);

                    List<int> targets = this.state.Map.GetBombardmentTargets(selectedUnit);
                    state.Phase.Query = QueryType.SelectHexForBombardment;
                    state.Phase["spacesAvailable"] = targets;
                    reply = this.PerformPhaseQuery();
                    SerializableObject spaceProps = (SerializableObject)state.Phase["selectedSpace"];
                    int selectedSpace = spaceProps.myInt;
                    if (reply == ControllerReply.Quit || reply == ControllerReply.Async)
                    {
                        this.SaveAndQuit(reply);
                        return false;
                    }
                    if (reply == ControllerReply.Finished)
                    {
                        finishedBombarding = true;
                        break;
                    }
                    // Undo at the target question pops a single action rather than two.
                    if (reply == ControllerReply.Undo)
                    {
                        if (((List<int>) state.Phase["unitsSelected"]).Count > 0)
                        {
                            int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
                            ((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
                            ((List<int>) state.Phase["unitsAvailable"]).Add(unitID);
                            state.UndoLastAction();
                        }
                    }
                    else
                    {
                        // Different goes back to the unit question without committing a target.
                        if (reply == ControllerReply.Different)
                        {
                            continue;
                        }
                        if (reply != ControllerReply.Selected)
                        {
                            throw new InvalidOperationException("Neutral controller reply for SelectHexForBombardment");
                        }
                        BombardmentChoiceAction spaceChoice = new BombardmentChoiceAction(selectedUnit, selectedSpace);
                        this.DoAction(spaceChoice);
                        this.RecordAction(spaceChoice);
                        ((List<int>) state.Phase["unitsAvailable"]).Remove(selectedUnit.ID);
                        ((List<int>) state.Phase["unitsSelected"]).Add(selectedUnit.ID);
                    }
                }
            }
            this.state.ExecuteTransientActions();
            this.state.CommitActions();
            return true;
        }

        /// <summary>
        /// Clears every unit's opt-out flag first. An attacking unit may opt out when some adjacent
        /// unit exerts no zone of control on its hex and no adjacent enemy does. The phase keeps
        /// one OptOutOfCombatAction: an empty one is recorded up front, and every pass pops the
        /// last action and records a new one holding the whole current selection, so an undo of a
        /// pick only edits the lists. Returns false only after SaveAndQuit.
        /// </summary>
        public bool AttackerOptOut(Formation.FactionType anAttacker, Dice anUnusedDice)
        {
            var unitsAvailable = new List<int>();
            foreach (Unit unit in this.state.Map.UnitsInPlay)
            {
                unit.OptedOutOfCombat = false;
                if (unit.Formation.Faction == anAttacker)
                {
                    int location = this.state.Map.UnitLocation(unit);
                    HashSet<Unit> exertingZOC = this.state.Map.UnitsExertingZOC(location);
                    HashSet<Unit> adjacent = this.state.Map.UnitsAdjacent(location);
                    if (exertingZOC.Count != adjacent.Count)
                    {
                        bool lockedByEnemy = false;
                        foreach (Unit neighbour in adjacent)
                        {
                            if (neighbour.Formation.Faction != anAttacker && exertingZOC.Contains(neighbour))
                            {
                                lockedByEnemy = true;
                                break;
                            }
                        }
                        if (!lockedByEnemy)
                        {
                            unitsAvailable.Add(unit.ID);
                        }
                    }
                }
            }
            if (unitsAvailable.Count <= 0)
            {
                return true;
            }
            var unitsSelected = new List<int>();
            state.Phase["unitsAvailable"] = unitsAvailable;
            state.Phase["unitsSelected"] = unitsSelected;
            this.RecordAction(new OptOutOfCombatAction(new List<Unit>(), anAttacker));

            ControllerReply reply;
            bool finishedOptingOut = false;
            while (!finishedOptingOut)
            {
                Debug.Log("while2");
                state.Phase.Query = QueryType.SelectUnitForOptOutOfCombat;
                reply = this.PerformPhaseQuery();
                Unit selectedUnit = this.state.PhaseSelectedUnit();
                if (reply == ControllerReply.Quit || reply == ControllerReply.Async)
                {
                    this.SaveAndQuit(reply);
                    return false;
                }
                if (reply == ControllerReply.Finished)
                {
                    finishedOptingOut = true;
                    break;
                }
                if (reply == ControllerReply.Undo)
                {
                    if (((List<int>) state.Phase["unitsSelected"]).Count > 0)
                    {
                        int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
                        ((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
                        ((List<int>) state.Phase["unitsAvailable"]).Add(unitID);
                    }
                    selectedUnit = null;
                }
                // Only Selected and Undo reach the action rebuild below; any other reply is an
                // error.
                if (reply != ControllerReply.Selected && reply != ControllerReply.Undo)
                {
                    throw new InvalidOperationException("Neutral controller reply for SelectUnitForOptOutOfCombat");
                }
                if (selectedUnit != null)
                {
                    if (EventListener != null)
                    {
                        UnitSelectedForAttackerOptOutEvent(this, new UnitSelectedForAttackerOptOutEventArgs(this.state, selectedUnit));
                    }
                    ((List<int>) state.Phase["unitsAvailable"]).Remove(selectedUnit.ID);
                    ((List<int>) state.Phase["unitsSelected"]).Add(selectedUnit.ID);
                }
                state.UndoLastAction();
                OptOutOfCombatAction optOutAction = new OptOutOfCombatAction(this.state.UnitList((List<int>) state.Phase["unitsSelected"]), anAttacker);
                this.RecordAction(optOutAction);
            }
            this.state.ExecuteTransientActions();
            this.state.CommitActions();
            return true;
        }

        /// <summary>
        /// Attacking units adjacent to any enemy may retreat before combat. It uses the same
        /// single-action pattern as AttackerOptOut, with a RetreatChoiceAction, and a pick made
        /// while UnityMain.IsSelectionFromNext is set is not added. CombatStarted fires on the
        /// listener once the choices are done, before the retreats are executed.
        /// </summary>
        public bool AttackerRetreatOption(Formation.FactionType attacker, Dice dice)
        {
            var unitsAvailable = new List<int>();
            foreach (Unit unit in this.state.Map.UnitsInPlay)
            {
                if (unit.Formation.Faction == attacker
                    && this.state.Map.FactionIsAdjacent(unit.Formation.EnemyFaction, this.state.Map.UnitLocation(unit)))
                {
                    unitsAvailable.Add(unit.ID);
                }
            }
            if (unitsAvailable.Count <= 0)
            {
                return true;
            }
            var unitsSelected = new List<int>();
            state.Phase["unitsAvailable"] = unitsAvailable;
            state.Phase["unitsSelected"] = unitsSelected;
            this.RecordAction(new RetreatChoiceAction(new List<Unit>(), attacker));

            ControllerReply reply;
            bool finishedRetreats = false;
            while (!finishedRetreats)
            {
                state.Phase.Query = QueryType.SelectUnitForAttackerRetreat;
                reply = this.PerformPhaseQuery();
                Unit selectedUnit = this.state.PhaseSelectedUnit();
                if (reply == ControllerReply.Quit || reply == ControllerReply.Async)
                {
                    this.SaveAndQuit(reply);
                    return false;
                }
                if (reply == ControllerReply.Finished)
                {
                    finishedRetreats = true;
                    break;
                }
                if (reply == ControllerReply.Undo)
                {
                    if (((List<int>) state.Phase["unitsSelected"]).Count > 0)
                    {
                        int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
                        ((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
                        ((List<int>) state.Phase["unitsAvailable"]).Add(unitID);
                    }
                    selectedUnit = null;
                }
                if (reply != ControllerReply.Selected && reply != ControllerReply.Undo)
                {
                    throw new InvalidOperationException("Neutral controller reply for SelectUnitForAttackerRetreat");
                }
                if (selectedUnit != null && !UnityMain.IsSelectionFromNext)
                {
                    if (EventListener != null)
                    {
                        UnitSelectedForAttackerRetreatEvent(this, new UnitSelectedForAttackerRetreatEventArgs(this.state, selectedUnit));
                    }
                    ((List<int>) state.Phase["unitsAvailable"]).Remove(selectedUnit.ID);
                    ((List<int>) state.Phase["unitsSelected"]).Add(selectedUnit.ID);
                }
                state.UndoLastAction();
                RetreatChoiceAction retreatAction = new RetreatChoiceAction(this.state.UnitList((List<int>) state.Phase["unitsSelected"]), attacker);
                this.RecordAction(retreatAction);
            }
            EventListener.CombatStartedEvent(this, new CombatStartedEventArgs());
            this.state.ExecuteTransientActions();
            this.state.CommitActions();
            return true;
        }

        /// <summary>
        /// Every unit is marked, then all retreat in an order drawn from the dice. By its turn, a
        /// unit is skipped if it has been unmarked, is off the map or has no hostile hexes. The
        /// actions each retreat returns are recorded in order.
        /// </summary>
        public void PerformRetreats(List<Unit> retreatingUnits, RetreatType isVoluntary, Dice dice)
        {
            Utilities.DebugAssert(retreatingUnits.Where(x => !x.Active).Count() == 0, "Attempting to retreat a unit that is no longer active");
            foreach (Unit unit in retreatingUnits)
            {
                unit.Marked = true;
            }
            List<Unit> retreatOrder = dice.SelectNumFrom<Unit>(retreatingUnits, retreatingUnits.Count);
            foreach (Unit unit in retreatOrder)
            {
                if (unit.Marked && this.state.Map.UnitOnMap(unit) && unit.HostileHexes.Count > 0)
                {
                    ActionList actions = this.state.Map.RetreatUnit(unit, isVoluntary, unit.HostileHexes, dice);
                    RecordActions(actions);
                }
            }
        }

        /// <summary>
        /// Checks the six neighbouring hexes, with -1 standing for a hex off the grid, and counts
        /// units whose enemy faction is this unit's faction.
        /// </summary>
        public int SurroundingEnemyUnitCount(Unit unit)
        {
            int location = this.state.Map.UnitLocation(unit);
            int count = 0;
            for (int i = 0; i < 6; i++)
            {
                int neighbor = this.state.Map.Hexgrid.HexNeighbor(location, i);
                if (neighbor != -1)
                {
                    Unit other = this.state.Map.UnitAtHex(neighbor);
                    if (other != null && other.Formation.EnemyFaction == unit.Formation.Faction)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

		/// <summary>
		/// Splits each attacker's attacking strength across its attacks. Attacks are grouped by
		/// attacker, leaving out one the map no longer places while it still has a current hex.
		/// Each attack gets strength divided by the number of adjacent enemies, and the first
		/// (strength mod enemies) attacks in list order get one more. Example: strength 7 against 3
		/// adjacent enemies gives 2 each plus 1 extra, so three attacks get 3, 2 and 2. Each
		/// attacker is also marked as not rested.
		/// </summary>
		public SerializableDictionari<T, int> DistributeAttacks<T>(List<T> attacks, Dice dice, bool isApproach) where T : Map.Attack
		{
			SerializableDictionari<T, int> distributedAttack = new SerializableDictionari<T, int>();
			SerializableDictionari<Unit, List<T>> attacksPerShooter = new SerializableDictionari<Unit, List<T>>();
			foreach (T attack in attacks)
			{
				if (!(this.state.Map.UnitLocation(attack.Attacker) == -1) || !(attack.Attacker.CurrentHex != -1))
				{
					if (!attacksPerShooter.ContainsKey(attack.Attacker))
					{
						attacksPerShooter[attack.Attacker] = new List<T>();
					}
					attacksPerShooter[attack.Attacker].Add(attack);
				}
			}

			//Distribute them
			foreach (var attacker in attacksPerShooter)
			{
				attacker.Key.Rested = false;
				List<T> surroundingEnemies = attacker.Value;
				// Same off-map test as the grouping above, applied again to each grouped attacker.
				if( this.state.Map.UnitLocation(attacker.Key) == -1 && attacker.Key.CurrentHex != -1 )
				{
					continue;
				}
				int surroundingEnCnt = this.SurroundingEnemyUnitCount(attacker.Key);
				List<Unit> surroundingUnits = new List<Unit>();
				foreach (int location in this.state.Map.Hexgrid.HexesWithinRange(this.state.Map.unitToHex[attacker.Key], 1))
				{
					if (location != this.state.Map.unitToHex[attacker.Key] && this.state.Map.UnitAtHex(location) != null && this.state.Map.UnitAtHex(location).Formation.EnemyFaction == attacker.Key.Formation.Faction)
						surroundingUnits.Add(this.state.Map.UnitAtHex(location));
				}
				int attacksPerUnit = 0;
				// With no adjacent enemy, the per-attack share is 0 and the extra equals the full
				// strength, so each attack in turn gets 1 until the strength is used up.
				if (surroundingEnCnt > 0)
					attacksPerUnit = attacker.Key.AttackingStrength / surroundingEnCnt;
				else
					Debug.LogError("Error: " + attacker.Key.Commander + " has no nearby units");
				List<Unit> notShootingAt = new List<Unit>();

				if (surroundingEnCnt > 0)
				{
					notShootingAt = dice.SelectNumFrom<Unit>(surroundingUnits, attacker.Key.AttackingStrength % surroundingEnCnt);
				}
				// This equals the remainder of strength over enemy count. It is counted down as
				// attacks take their extra die.
				int extraSelector = attacker.Key.AttackingStrength - surroundingEnCnt * attacksPerUnit;

				foreach (T attack in surroundingEnemies)
				{
					int attackStr = attacksPerUnit + (extraSelector-- > 0 ? 1 : 0);
					distributedAttack.Add(attack, attackStr);
				}
			}
            return distributedAttack;
		}

		/// <summary>
		/// One 0-9 roll per strength point. FireStrengthPoint judges each roll against the floored
		/// modifier, and a hit made with a modifier at or below zero is logged as an error.
		/// </summary>
		private int GetTotalHits(Map.Attack attack, int attackingStrength, Dice dice) {
			int totalHits = 0;
			for (int i = 0; i < attackingStrength; i++)
			{
                int a = dice.Roll0_9();
				if (attack.Attacker.FireStrengthPoint(a, Mathf.FloorToInt(attack.Modifier)))
				{
					if (attack.Modifier <= 0)
					{
						Debug.LogError("Attack NEEEEEG: " + attack + " mod: " + Mathf.FloorToInt(attack.Modifier)+" roll:"+a);
					}
					totalHits++;
				}
			}
			return totalHits;
		}

		/// <summary>
		/// Rolls each distributed attack and returns total hits per defender. First-round hits are
		/// cached per attacker/defender pair in the approach or combat table, so a repeat call for
		/// the same pair, a preview call included, reuses the earlier number; second-round hits are
		/// always rolled fresh. Real calls with strength above zero also apply and record an
		/// ApproachFireAction or AttackAction. Every call adds an arrow labelled with the expected
		/// hits to the combat view's list when that list exists.
		/// </summary>
		public SerializableDictionari<Unit, int> PerformAttacks<T>(SerializableDictionari<T, int> distributedAttacks, bool anApproachFire,  Dice dice, bool isPrediction, bool isApproach, CombatRoundType round = CombatRoundType.First) where T : Map.Attack
        {
            if (attackHits == null)
            {
                attackHits = new Dictionary<KeyValuePair<Unit, Unit>, int>();
            }
            if (attackHitsAppr == null)
            {
                attackHitsAppr = new Dictionary<KeyValuePair<Unit, Unit>, int>();
            }
            Dictionary<KeyValuePair<Unit, Unit>, int> attackHitsTemp = isApproach ? attackHitsAppr : attackHits;

			SerializableDictionari<Unit, int> result = new SerializableDictionari<Unit, int>();

            foreach (KeyValuePair<T, int> attackWithDieCount in distributedAttacks)
			{
                T attack = attackWithDieCount.Key;
				int attackingStrength = attackWithDieCount.Value;

                // The split-fire tip is shown once per thread, the first time an attacker appears
                // in more than one attack.
                if (!checkSplitFireTip && UnityMain.mapper != null)
                {
                    foreach (KeyValuePair<T, int> aw in distributedAttacks)
                    {
                        if (aw.Key != attackWithDieCount.Key && attack.Attacker == aw.Key.Attacker)
                        {
                            checkSplitFireTip = true;
                            var pos = UnityMain.mapper.PixelForHex(attack.Attacker.CurrentHex,
                                state.Map.Hexgrid);
                            if (UnityMain.tutorialController != null)
                            {
                                UnityMain.tutorialController.ShowTip("Splitting Fire", new Vector3(pos.x, pos.y, 0), false);
                            }
                        }
                    }
                }

                int hits = 0;

				var keyPair = new KeyValuePair<Unit, Unit>(attack.Attacker, attack.Defender);

				if (round == CombatRoundType.Second) {
					hits = GetTotalHits (attack, attackingStrength, dice);
				} else {
					if (attackHitsTemp.ContainsKey (keyPair)) {
						hits = attackHitsTemp [keyPair];
					} else {
						hits = GetTotalHits (attack, attackingStrength, dice);
						attackHitsTemp.Add (keyPair, hits);
					}
				}
				// Expected hits for the arrow label: the modifier over ten is the per-die hit
				// chance, so strength 4 at modifier 5 is labelled 2.
				int chanceT = GetAttackPrediction(attackingStrength, attack.Modifier/ 10f);

                var arrow = new CombatView.CombatFireArrow(attack.Attacker.Formation.Faction,
                    attack.Attacker.CurrentHex, attack.Defender.CurrentHex,
                    chanceT, isApproach);
                if (CombatView.combatFireArrow != null)
                {
                    CombatView.combatFireArrow.Add(arrow);
                }

                // Marks both sides as engaged in this round, but only for real fire, never for a
                // preview.
                if (!isPrediction)
                {
                    attack.Attacker.initiatedCombatSecond = true;
                    attack.Defender.initiatedCombatSecond = true;
                }
                if (attackingStrength > 0 && !isPrediction)
				{
					Action action;
					if(anApproachFire)
					{
                        action = new ApproachFireAction(attack.Attacker, attack.Defender, attack.Modifier, attackingStrength, hits);
					}
					else
					{
                        action = new AttackAction(attack.Attacker, attack.Defender, attack.Modifier, attackingStrength, hits, round);
                    }
					this.DoAction(action);
					this.RecordAction(action);
				}
				if (hits > 0)
				{
					if (result.ContainsKey(attack.Defender))
					{
						result[attack.Defender] = result[attack.Defender] + hits;
					}
					else
					{
						result.Add(attack.Defender, hits);
					}
				}
            }
			return result;
		}


		/// <summary>
		/// Factorial by repeated product; 0 gives 1.
		/// </summary>
		private int Fact(int n)
		{
			var fact = 1;

			for (int i = 1; i <= n; i++)
				fact *= i;

			return fact;
		}

		/// <summary>
		/// Binomial coefficient, with n equal to k returning 1 through the early test.
		/// </summary>
		private int Comb(int n, int k)
		{
			if (n <= k)
				return 1;

			return Fact(n) / (Fact(k) * Fact(n - k));
		}

		/// <summary>
		/// Expected number of hits when n dice each hit with the given chance, rounded: the sum of
		/// k times C(n,k)p^k(1-p)^(n-k), which works out to n*p. Example: n=3 and p=0.4 give 1.2,
		/// shown as 1.
		/// </summary>
		private int GetAttackPrediction(int n, float hitChance)
		{
			var chances = new float[n + 1];
			var totalChances = 0f;
			var expectedHit = 0f;

			for (int k = 0; k <= n; k++)
			{
				chances[k] = Comb(n, k) * Mathf.Pow(hitChance, k) * Mathf.Pow(1 - hitChance, n - k);
				totalChances += chances[k];

				expectedHit += chances[k] * k;
			}

			return Mathf.RoundToInt(expectedHit);
		}

		/// <summary>
		/// Applies the summed hits to each defender. The HitAction from AddHits is recorded, the
		/// unit resolves the hits (a second round runs the prediction resolve first), and the
		/// resulting actions are recorded. A unit whose strength changed, or that is now shattered,
		/// goes into the returned list. A shattered unit may lose one more strength point on the
		/// extra-retreat test and is then shattered on the map, together with the pre-combat
		/// approach fires involving it.
		/// </summary>
		public List<Unit> ResolveHits(SerializableDictionari<Unit, int> hitUnits, Dice resolveDice, Formation.FactionType attacker, bool isApproach = false, CombatRoundType round = CombatRoundType.First)
		{
			List<Unit> showDrawDice = new List<Unit>();
			foreach (KeyValuePair<Unit, int> result in hitUnits)
			{
				Unit damagedUnit = result.Key;
				int hits = result.Value;

				if (!checkHitTip && UnityMain.mapper != null)
				{
				    checkHitTip = true;
                    Vector3 pos;
				    // With deathHex at 0, the tip is placed on the current hex; otherwise it goes
				    // on the death hex.
				    if (damagedUnit.deathHex == 0)
                        pos = (Vector3) UnityMain.mapper.PixelForHex(damagedUnit.CurrentHex, state.Map.Hexgrid);
                    else
                        pos = (Vector3)UnityMain.mapper.PixelForHex(damagedUnit.deathHex, state.Map.Hexgrid);
                    if (UnityMain.tutorialController != null)
                    {
                        UnityMain.tutorialController.ShowTip("Hit Resolution", new Vector3(pos.x, pos.y, 0), false);
                    }
				}

				HitAction hitAction = damagedUnit.AddHits(hits);
				RecordAction(hitAction);

				int unitSizeBeforeResolve = damagedUnit.Strength;
				ActionList actions = new ActionList();

				if (round == CombatRoundType.First) {
					actions = damagedUnit.ResolveCombatHits (resolveDice, attacker, isApproach);
				} else {
					damagedUnit.PredictionResolveCombatHits (resolveDice, attacker, isApproach);
					actions = damagedUnit.ResolveCombatHits (resolveDice, attacker, isApproach);
				}
        
				RecordActions(actions);

				int change = damagedUnit.Strength - unitSizeBeforeResolve;

				if (change != 0)
				{
					showDrawDice.Add(damagedUnit);
				}
				if (damagedUnit.IsShattered)
				{
					if (!showDrawDice.Contains(damagedUnit))
					{
						showDrawDice.Add(damagedUnit);
					}
                    if (state.Map.ExtraRetreatSPTest(damagedUnit))
                    {
                        DamageAction damageAction = damagedUnit.ResolveShatterHit();
                        RecordAction(damageAction);
                    }
                    int hexIndex = this.state.Map.UnitLocation(damagedUnit);
					ShatterAction shatterAction = new ShatterAction(damagedUnit, hexIndex, state.Map.PreCombatApproachFiresInvolvingUnit(damagedUnit));
					RecordAction(shatterAction);
					this.DoAction(shatterAction);
				}
			}
			
			return showDrawDice;
		}



		/// <summary>
		/// Preview counterpart of ResolveHits. It sets the hit count straight on the unit, records
		/// nothing, and returns the units for which the prediction resolve reports true.
		/// </summary>
		public List<Unit> PredictionResolveHits(SerializableDictionari<Unit, int> hitUnits, Dice resolveDice, Formation.FactionType attacker, bool isApproach = false)
		{
			List<Unit> showDrawDice = new List<Unit>();
			foreach (KeyValuePair<Unit, int> result in hitUnits)
			{
				Unit damagedUnit = result.Key;
				int hits = result.Value;

				damagedUnit.Hits = hits;
				string aStr = "Unit " + damagedUnit + " gets: " + hits + " hits";
				if (isApproach)
				{
					aStr += " approach.";
				}

				if (damagedUnit.PredictionResolveCombatHits(resolveDice, attacker, isApproach))
				{
					showDrawDice.Add(damagedUnit);
				}
			}
			return showDrawDice;
		}

		/// <summary>
		/// For each attack made by the given faction, this yields an advance from the attacker's
		/// hex into the defender's hex when the attacker could enter it from there. Callers take
		/// these before firing, so the locations are the pre-combat ones.
		/// </summary>
		public List<Map.Advance> GetAdvanceOpportunities(List<Map.Attack> engagement, Formation.FactionType attacker)
		{
			List<Map.Advance> advances = new List<Map.Advance>();
			foreach (var ba in engagement)
			{
				if (ba.Attacker.Formation.Faction == attacker)
				{
					int oldLocation = this.state.Map.UnitLocation(ba.Attacker);
					int newLocation = this.state.Map.UnitLocation(ba.Defender);

					if (this.state.Map.UnitCanEnterHexFrom(ba.Attacker, newLocation, oldLocation))
					{
						advances.Add(new Map.Advance(ba.Attacker, oldLocation, newLocation));
					}
				}
			}
			return advances;
		}

        /// <summary>
        /// Drops the cached hits in which the unit is the attacker, and queues its hex for arrow
        /// removal in the combat view.
        /// </summary>
        public void RemoveAttacksForUnit(Unit u)
        {
            if (CombatView.removeArrowForHex != null)
            {
                CombatView.removeArrowForHex.Add(u.CurrentHex);
            }
            List<KeyValuePair<Unit, Unit>> tobeRemoved, tobeRemovedAppr;
            tobeRemoved = tobeRemovedAppr = new List<KeyValuePair<Unit, Unit>>();
            foreach (var hits in attackHits)
            {
                if (Equals(hits.Key.Key, u))
                {
                    tobeRemoved.Add(hits.Key);
                }
            }
            foreach (var hits in attackHitsAppr)
            {
                if (Equals(hits.Key.Key, u))
                {
                    tobeRemovedAppr.Add(hits.Key);
                }
            }
            foreach (var hits in tobeRemoved)
            {
                attackHits.Remove(hits);
            }
            foreach (var hits in tobeRemovedAppr)
            {
                attackHitsAppr.Remove(hits);
            }
        }

        public void ResetAdvances()
        {
            advanceOpportunities = new Dictionary<Map.Engagement, List<Map.Advance>>();
        }

		

        
		/// <summary>
		/// Query loop for advancing after combat. Each pass prunes the open advance list to
		/// possible entries, groups it by attacking unit, and asks first for a unit and then for
		/// one of its target hexes. The chosen advance's actions are recorded and the list pruned
		/// again, which drops the spent advance. previousUnitsSelected carries the picks across
		/// passes so Undo can take back the last one. Returns false only after SaveAndQuit.
		/// </summary>
		public bool AdvanceAfterCombat()
		{
			ControllerReply reply;
			bool finishedAdvances = false;
            var previousUnitsSelected = new List<int>();
			while (!finishedAdvances)
			{
				int selectedSpace;

				SerializableDictionari<Unit, List<Map.Advance>> unitOptions = new SerializableDictionari<Unit, List<Map.Advance>>();

				SerializableObject arrSObj;

				arrSObj = (SerializableObject)state.Phase["advanceOpportunities"];
                if (arrSObj != null && arrSObj.myAdvances.Count > 0)
                {
                    Debug.Log("Advance op2:" + GameUtils.Print<Map.Advance>(arrSObj.myAdvances));
                }

				if (arrSObj == null)
				{
					Debug.LogError("Error: Reloading from save and couldn't get the AdvanceOpportunities right.");
				}

                
                if (arrSObj != null)
                {
                    arrSObj.myAdvances.RemoveAll(x => !x.IsPossible(state.Map)); // an approach-fire advance may outlive its shattered attacker or its unmoved defender
                    foreach (var advance in arrSObj.myAdvances)
                    {
                        if (!checkAdvanceAfterCombatTip && UnityMain.mapper != null)
                        {
                            if (state.IsPlayerTurn())
                            {
                                var pos = UnityMain.mapper.PixelForHex(advance.Attacker.CurrentHex, state.Map.Hexgrid);
                                if (UnityMain.tutorialController != null)
                                {
                                    UnityMain.tutorialController.ShowTip("Advance After Combat", new Vector3(pos.x, pos.y, 0), false);
                                }
                            }
                                
                            checkAdvanceAfterCombatTip = true;
                        }
                            

                        if (!unitOptions.ContainsKey(advance.Attacker))
                        {
                            unitOptions.Add(advance.Attacker, new List<Map.Advance>() { advance });
                        }
                        else
                        {
                            unitOptions[advance.Attacker].Add(advance);
                        }
                    }
                }
                List<Unit> units = new List<Unit>(unitOptions.Keys);
				List<int> unitIDs = new List<int>(this.state.UnitIDs(units));
				state.Phase["unitsAvailable"] = unitIDs;
				state.Phase["unitsSelected"] = previousUnitsSelected;

                
				state.Phase.Query = QueryType.SelectUnitForAdvance;
                
                reply = this.PerformPhaseQuery();
                Unit selectedUnit = this.state.PhaseSelectedUnit();

				if(reply == ControllerReply.Quit || reply == ControllerReply.Async)
				{
					this.SaveAndQuit(reply);
					return false;
				}
				if(reply == ControllerReply.Finished)
				{
					finishedAdvances = true;
					break;
				}
				if (reply == ControllerReply.Undo)
                {
                    if (((List<int>) state.Phase["unitsSelected"]).Count > 0)
                    {
                        int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
                        ((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
                        ((List<int>) state.Phase["unitsAvailable"]).Add(unitID);

						UnityEngine.Debug.LogError("Backing: "+state.UnitWithID(unitID).Commander);

                        state.UndoLastAction();
					}
                }
				else if (reply == ControllerReply.Selected)
                {
                    // A Selected reply with no unit empties the open list and leaves the loop, and
                    // the combat then carries on with no advances left.
                    if (selectedUnit == null)
                    {
                        Debug.LogError("Null advance");
                        arrSObj.myAdvances.Clear();
                        break;
                    }

                    List<Map.Advance> selectedOptions = new List<Map.Advance>();
                    // A unit with no options keeps an empty option list, so a later Selected reply
                    // for a hex moves nothing.
                    if (unitOptions.ContainsKey(selectedUnit))
                    {
                        selectedOptions = unitOptions[selectedUnit];
                        List<int> advanceSpaces = new List<int>();
                        foreach (Map.Advance target in selectedOptions)
                        {
                            if (!advanceSpaces.Contains(target.AdvanceLocation))
                            {
                                advanceSpaces.Add(target.AdvanceLocation);
                            }
                        }

                        // Shown to the view only; it is applied but not recorded.
                        UnitChoiceAction act = new UnitChoiceAction(selectedUnit, true, advanceSpaces);
                        this.DoAction(act);
                        state.Phase["spacesAvailable"] = advanceSpaces;
                    }
                    state.Phase.Query = QueryType.SelectHexForAdvance;
                    reply = this.PerformPhaseQuery();
					SerializableObject selectedSpaceProps = (SerializableObject)state.Phase["selectedSpace"];
					selectedSpace = selectedSpaceProps.myInt;
                    if(reply == ControllerReply.Quit || reply == ControllerReply.Async)
					{
						this.SaveAndQuit(reply);
						return false;
					}
					if(reply == ControllerReply.Finished)
					{
						finishedAdvances = true;
						break;
					}
					if (reply == ControllerReply.Undo)
                    {
                        if (((List<int>)state.Phase["unitsSelected"]).Count > 0)
                        {
                            int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
                            ((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
                            ((List<int>) state.Phase["unitsAvailable"]).Add(unitID);
							UnityEngine.Debug.LogError("Rebacking: "+state.UnitWithID(unitID).Commander);
                            state.UndoLastAction();
                        }
                    }
                    else if(reply == ControllerReply.Different)
                    {
                        continue;
                    }
                    else if (reply == ControllerReply.Selected)
                    {
                        if (selectedOptions.Count > 0)
                        {
                            // The chosen hex must be one of the unit's advance locations, since
                            // First throws when none matches.
                            Map.Advance selectedAdvance = selectedOptions.First(advance => advance.AdvanceLocation == selectedSpace);
                            ActionList actions = this.state.Map.AdvanceUnit(selectedAdvance);
                            RecordActions(actions);
                            arrSObj.myAdvances.RemoveAll(x => !x.IsPossible(state.Map));

                            ((List<int>) state.Phase["unitsAvailable"]).Remove(selectedUnit.ID);
                            ((List<int>) state.Phase["unitsSelected"]).Add(selectedUnit.ID);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Neutral controller reply for SelectHexForAdvance");
                    }

                }
				else 
				{
					throw new InvalidOperationException("Neutral controller reply for SelectUnitForAdvance");
				}
			}
			this.state.CommitActions();

			return true;
		}

		/// <summary>
		/// Resolves approach fire for one engagement. All approach fires on the map are
		/// distributed, and those whose attacker or defender takes part in the engagement are fired
		/// at a modifier of ApproachingFireModifier plus the direct-fire chance, scaled by
		/// ApproachDamageModifier, floored and clamped to 1..10. The returned advances are the
		/// pre-fire opportunities whose attacker is active, was not itself damaged, and targets a
		/// hex where a damaged defender stood before the hits were resolved.
		/// </summary>
		public List<Map.Advance> ApproachFire(Dice approachDice, List<Unit> currentEngagementUnits, Formation.FactionType attacker, Map.Engagement engage)
		{
            SerializableDictionari<Map.ApproachFire, int> distributedAttacks = DistributeAttacks<Map.ApproachFire>(this.state.Map.ApproachFires, approachDice, true);
			SerializableDictionari<Map.ApproachFire, int> approachFires = new SerializableDictionari<Map.ApproachFire, int>();

            List<Map.Advance> orgAdvances = GetAdvanceOpportunities(engage, attacker);

            CombatView.dirtyApproachFire = true;

            foreach (var attCnt in distributedAttacks)
            {
                var att = attCnt.Key;
				if (currentEngagementUnits.Contains(att.Attacker) || currentEngagementUnits.Contains(att.Defender))
				{
					int chance = this.state.Map.DetermineChanceToHit(att.Attacker, att.Defender, AttackType.DirectFire);
                    int mod = Rules.Instance.ApproachingFireModifier + chance;
                    // Example: a chance of 4 with a rule modifier of -1 and the default factor of
                    // 1 gives 3; a sum above 10 is cut to 10, and one below 1 is raised to 1.
                    var doubled = Mathf.FloorToInt(mod*ApproachDamageModifier);
                    mod = Mathf.Clamp(doubled, 1, 10);
                    approachFires.Add(new Map.ApproachFire(attCnt.Key.Attacker, attCnt.Key.Defender, mod), attCnt.Value);
				}
            }

			ChangeCombatStage(CombatStageType.PerformAttacks);
			var result = this.PerformAttacks(approachFires, true, approachDice, false , true);
			// Hexes are noted before ResolveHits, because shattering or retreat can move the hit
			// units away.
			var oldLocation = new SerializableDictionari<Unit, int>();
			foreach (var attCnt in result)
			{
                oldLocation.Add(attCnt.Key, attCnt.Key.CurrentHex);
			}
			ChangeCombatStage(CombatStageType.ResolveHits);
			var damagedApproachUnits = this.ResolveHits(result, approachDice, attacker, true);
           
            List<Unit> resultApproachAttackerUnits = new List<Unit>();
            List<Unit> resultApproachDefenderUnits = new List<Unit>();

            foreach (var damage in damagedApproachUnits)
            {
                UnityEngine.Debug.Log("Damaged unit: " + damage);
                if (damage.Formation.Faction == attacker)
                    resultApproachAttackerUnits.Add(damage);
                else
                    resultApproachDefenderUnits.Add(damage);
            }

            List<int> defenderUnitPos = new List<int>();
            foreach (var damDefUnit in resultApproachDefenderUnits)
            {
				var oNewLocation = damDefUnit.CurrentHex;
				if (oldLocation.ContainsKey(damDefUnit)) {
					oNewLocation = oldLocation [damDefUnit];
				}
				defenderUnitPos.Add(oNewLocation);
            }


            List<Map.Advance> approachAdvanceOpportunities = new List<Map.Advance>();

            foreach (Map.Advance advance in orgAdvances)
            {
                // Advances whose attacker was hit, or whose target hex was not emptied by a
                // damaged defender, are dropped.
                if (advance.Attacker.Active && !resultApproachAttackerUnits.Contains(advance.Attacker) && defenderUnitPos.Contains(advance.AdvanceLocation))
                {
                    approachAdvanceOpportunities.Add(advance);
                }
            }

			return approachAdvanceOpportunities;
		}

		/// <summary>
		/// Preview copy of ApproachFire, with no stage changes and no recorded actions. Its hit
		/// counts still go into the approach-fire cache that the real fire later reads.
		/// </summary>
		public void PredictionApproachFire(Dice approachDice, List<Unit> currentEngagementUnits, Formation.FactionType attacker)
		{
			SerializableDictionari<Map.ApproachFire, int> distributedAttacks = DistributeAttacks<Map.ApproachFire>(this.state.Map.ApproachFires, approachDice, true);
			SerializableDictionari<Map.ApproachFire, int> approachFires = new SerializableDictionari<Map.ApproachFire, int>();


            foreach (var attCnt in distributedAttacks)
            {
                if (currentEngagementUnits.Contains(attCnt.Key.Attacker) || currentEngagementUnits.Contains(attCnt.Key.Defender))
                {
                    int chance = this.state.Map.DetermineChanceToHit(attCnt.Key.Attacker, attCnt.Key.Defender, AttackType.DirectFire);
                    int mod = Rules.Instance.ApproachingFireModifier + chance;
                    mod = Mathf.FloorToInt(mod * ApproachDamageModifier);
                    mod = Mathf.Clamp(mod, 1, 10);
                    approachFires.Add(new Map.ApproachFire(attCnt.Key.Attacker, attCnt.Key.Defender, mod), attCnt.Value);
                }
            }

            var result = this.PerformAttacks(approachFires, true, approachDice, true, true);
			this.PredictionResolveHits(result, approachDice, attacker, true);
		}


		/// <summary>
		/// Night rally for the formation's shattered units that still have at least 2 strength:
		/// each one gets a RallyAction for its PipsToRally, recorded and then applied.
		/// </summary>
		public void RallyShatteredUnits(Formation aFormation)
		{
			foreach (Unit unit in State.Units)
			{
				if (unit.IsShattered && unit.Strength >= 2 && unit.Formation.Equals(aFormation))
				{
					if (!unit.MoraleCheck(state.Dice.Roll0_9()))
					{
					}
					RallyAction action = new RallyAction(unit, unit.PipsToRally());
					this.RecordAction(action);
					this.DoAction(action);
				}
			}
		}

		/// <summary>
		/// Null is ignored, so callers can pass actions that may be missing, such as a
		/// DemoralizeAction from a bombardment.
		/// </summary>
		public void RecordAction(Action anAction)
		{
			if (anAction != null)
			{
				this.state.Actions.Add(anAction);
			}
		}

		/// <summary>
		/// Records each action of the list in its order; a null list records nothing.
		/// </summary>
		public void RecordActions(ActionList aList)
		{
			if (aList != null)
			{
				foreach (Action action in aList)
				{
					this.RecordAction(action);
				}
			}
		}

		public void PerformCombat(Formation.FactionType attacker, Dice combatDice)
		{
            this.PerformCombatRound(attacker, combatDice, CombatRoundType.First, true);
		}

		/// <summary>
		/// Builds combat predictions for the view and is skipped in the Advance phase and during
		/// replays. For each engagement, the state dice are seeded from the sum of the
		/// participants' IDs plus the character codes of the match ID, or of the save name when the
		/// ID is empty, so the same engagement in the same match always reseeds to the same value.
		/// The prediction rolls fill the first-round hit caches that the real fire reuses.
		/// </summary>
		public void CalculateCombatPreview()
		{
            if (state.Phase.Phase == PhaseType.Advance)
            {
                return;
            }
            if (UnityMain.RunningReplays)
            {
                return;
            }
            foreach (var un in state.ActiveUnits)
            {
                un.ExpectedDemoralizations = 0;
            }

            var firstRoundAttacks = this.state.Map.DetermineEngagements(CombatRoundType.First, Formation.FactionType.Neutral);
            var combatPreviews = Object.FindObjectOfType<CombatPredictions>();
            combatPreviews.DeletePredictionButtons();
            if (firstRoundAttacks.Count == 0)
            {
                return;
            }


            foreach (var engagement in firstRoundAttacks)
            {
                // Example: attacks 3 against 8 and 5 against 8 give 3+8+5+8 = 24 before the name's
                // character codes are added.
                int seed = 0;
              foreach(var attack in engagement)
              {
                  seed += attack.Attacker.ID;
                  seed += attack.Defender.ID;

                attack.Attacker.predictedLossesUSA.Clear();
                  attack.Attacker.predictedDemoralizationsUSA.Clear();
                  attack.Defender.predictedLossesUSA.Clear();
                  attack.Defender.predictedDemoralizationsUSA.Clear();

                  attack.Attacker.predictedLossesCSA.Clear();
                  attack.Attacker.predictedDemoralizationsCSA.Clear();
                  attack.Defender.predictedLossesCSA.Clear();
                  attack.Defender.predictedDemoralizationsCSA.Clear();
              }
			    if (!String.IsNullOrEmpty(this.state.Meta.MatchID)) {
					int sum = 0;
					foreach (char c in this.state.Meta.MatchID) {
						sum += c;
					}
					seed += sum;
				} else {
					int sum = 0;
					foreach (char c in this.state.Meta.SaveName) {
					sum += c;
					}
					seed += sum;
				}
                // Synced random rolling is switched on only for the length of this engagement's
                // prediction.
                Dice.useSyncRandom = true;
				this.state.Dice.Seed = seed;
                // USA is assumed as the attacker outside the combat phases; in them, the attacker
                // is the active marker's combat faction.
                Formation.FactionType attacker = Formation.FactionType.USA;
                if (state.Phase.Phase == PhaseType.Bombardment || state.Phase.Phase == PhaseType.OptionalCombat || state.Phase.Phase == PhaseType.Advance || state.Phase.Phase == PhaseType.AttackerRetreat)
                {
                    attacker = state.ActiveMarker().CombatFaction;
                }
                if (attacker != lastAttacker)
                {
                    lastAttacker = attacker;
                    advanceOpportunities = new Dictionary<Map.Engagement, List<Map.Advance>>();
                }

				PredictionPerformCombatRound(attacker, state.Dice, CombatRoundType.First, engagement);
                
				// The same seed is set again after the prediction, so the dice continue from that
				// seed rather than from where the preview left them.
				this.state.Dice.Seed =  seed;
                Dice.useSyncRandom = false;
            }
		}

		/// <summary>
		/// Always fights a first round whatever aRound says, with first left false so the round
		/// never resets the combat.
		/// </summary>
		public void ContinueCombat(Formation.FactionType attacker, Dice dice, CombatRoundType aRound)
		{
			this.PerformCombatRound(attacker, dice, CombatRoundType.First);
		}

		/// <summary>
		/// Fights each engagement in order: approach fire on a first round, then combat fire,
		/// collecting advance opportunities. The first engagement that yields an advance stores its
		/// advances as the open list, a full copy and the round flag, switches to Advance and
		/// returns at once, leaving the rest of this list unfought in this call. The combat is
		/// reset only when no engagement gave advances, first is true and mustEndCombat holds.
		/// </summary>
		public void PerformCombatRound(Formation.FactionType attacker, Dice dice, CombatRoundType aRound, bool first = false)
		{
			var engagements = this.state.Map.DetermineEngagements(aRound, attacker);
			engagements = this.state.Map.DetermineEngagements(aRound, attacker);
			for (int i = 0; i < engagements.Count; i++)
			{
				var engagement = engagements[i];

				// Copies the engagement's attacks into a new engagement before approach fire and
				// UpdateEngagement act on it.
				var Eng = new Map.Engagement();
				foreach (var attack in engagement)
				Eng.Add(attack);

                if (EventListener != null)
					EventListener.EngagementSelectedEvent(this, new EngagementSelectedEventArgs(this.state, Eng));
				
				List<Map.Advance> advs = new List<Map.Advance>();

				if (aRound == CombatRoundType.First) {
					foreach (var attack in Eng) {
						attack.Attacker.initiatedCombatFirst = true;
					}
					advs = this.ApproachFire (this.state.Dice, Eng.Participants, attacker, Eng);
					this.state.Map.UpdateEngagement (Eng);
					if (advs.Count > 0) {
						Debug.Log ("Advance op0: " + GameUtils.Print<Map.Advance> (advs));
					}
				}

				advs.AddRange (this.PerformCombatFire (Eng, attacker, dice, aRound, advs));
                if (advs.Count > 0) {
					Debug.Log ("Advance op1: " + GameUtils.Print<Map.Advance> (advs));
				}
				if (advs.Count > 0)
				{
					state.Phase["advanceOpportunities"] = advs;
					state.Phase["allAdvanceOpportunities"] = new List<Map.Advance>(advs);
					state.Phase["isFirstRoundCombat"] = aRound == CombatRoundType.First;
					ChangePhase(PhaseType.Advance);
					mustEndCombat = false;
                    return;
				}

			}

			if (first && mustEndCombat) {
				ResetAfterCombat ();
			}
		}

		/// <summary>
		/// Clears the preview advances and per-combat unit flags (damages kept), commits, removes
		/// approach fires, starts a new phase and empties both hit caches. Later combats therefore
		/// roll afresh.
		/// </summary>
		public void ResetAfterCombat() {
			this.advanceOpportunities.Clear();
			this.ResetUnitsAfterCombat(false);
			this.state.CommitActions();
			this.state.Map.RemoveAllApproachFires();
			this.state.Phase.NewPhase();
			attackHits.Clear();
			attackHitsAppr.Clear();
		}

		/// <summary>
		/// The preview result is added under its engagement key into advanceOpportunities, which is
		/// created when still null.
		/// </summary>
		public void PredictionPerformCombatRound(Formation.FactionType attacker, Dice dice, CombatRoundType aRound, Map.Engagement engagement)
		{
			if(aRound == CombatRoundType.First)
			{
				this.PredictionApproachFire(this.state.Dice, engagement.Participants, attacker);
			}

			if (advanceOpportunities == null)
			{
				advanceOpportunities = new Dictionary<Map.Engagement, List<Map.Advance>>();
			}
			advanceOpportunities.Add(engagement, this.PredictionPerformCombatFire(engagement, attacker, dice, aRound));
		}
        

		/// <summary>
		/// Phase changes go through an action so undo and replay restore the phase; the old phase
		/// is read from the state just before.
		/// </summary>
		public void ChangePhase(PhaseType aPhase)
		{
			PhaseType oldPhase = State.Phase.Phase;
            PhaseChangeAction action = new PhaseChangeAction(oldPhase, aPhase);
            this.DoAction(action);
            this.RecordAction(action);
		}

        /// <summary>
        /// Same pattern as ChangePhase, for the combat stage.
        /// </summary>
        public void ChangeCombatStage(CombatStageType aStage)
        {
            CombatStageType oldStage = State.CombatStageP;
            CombatStageChangeAction action = new CombatStageChangeAction(oldStage, aStage);
            this.DoAction(action);
			RecordAction(action);
		}
        
		
		/// <summary>
		/// Combat fire for one engagement. The engagement is stored in the phase, pre-fire advances
		/// are taken, hostile hexes are set for retreats, and the strength is distributed, fired
		/// and resolved. A damaged attacking unit loses its entry in the passed advs list, matched
		/// by commander. Damaged active units retreat involuntarily, defenders before attackers.
		/// The returned advances are those whose attacker is active, was not a damaged active
		/// attacker, and targets a hex where a damaged defender stood before hits were resolved.
		/// </summary>
		public List<Map.Advance> PerformCombatFire(Map.Engagement engage, Formation.FactionType attacker, Dice dice, CombatRoundType round, List<Map.Advance> advs)
		{
			state.Phase["engagement"] = engage;
			var orgAdvances = GetAdvanceOpportunities(engage, attacker);

            this.state.Map.SetHostileHexes(engage);
			ChangeCombatStage(CombatStageType.PerformAttacks);

            var distributedAttacks = this.DistributeAttacks(engage, dice, false);
           
            SerializableDictionari<Unit, int> result = this.PerformAttacks(distributedAttacks, false, dice, false, false, round);

			SerializableDictionari<Unit, int> oldLocation = new SerializableDictionari<Unit, int>();
			foreach (var attCnt in result)
			{
				oldLocation.Add(attCnt.Key, attCnt.Key.CurrentHex);
			}
			ChangeCombatStage(CombatStageType.ResolveHits);
			var damagedUnits = this.ResolveHits(result, dice, attacker, false, round);

            List<Unit> resultAttackerUnits = new List<Unit>();
            List<Unit> resultDefenderUnits = new List<Unit>();
            // Holds every damaged defender, inactive ones included; it is used only to collect
            // their pre-fire hexes.
            List<Unit> cannotRetreat = new List<Unit>();
            foreach (var damage in damagedUnits)
            {
                if (damage.Formation.Faction != attacker)
                    cannotRetreat.Add(damage);
                else
                {
                    Map.Advance toBeRemoved = null;
                    foreach (Map.Advance adv in advs)
                    {
                        if (adv.Attacker.Commander == damage.Commander)
                        {
                            toBeRemoved = adv;
                        }

                    }
                    if (toBeRemoved != null)
                        advs.Remove(toBeRemoved);
                }
                if (!damage.Active)
                {
                    continue;
                }
                if (damage.Formation.Faction == attacker)
                    resultAttackerUnits.Add(damage);
                else
                    resultDefenderUnits.Add(damage);
            }
            List<int> defenderUnitPos = new List<int>();
            foreach (var defUnit in cannotRetreat)
            {
                var newLocation = defUnit.CurrentHex;
                if (oldLocation.ContainsKey(defUnit))
                {
                    newLocation = oldLocation[defUnit];
                }
                defenderUnitPos.Add(newLocation);
            }
            ChangeCombatStage(CombatStageType.PerformRetreats);

            this.PerformRetreats(resultDefenderUnits, RetreatType.Involuntary, dice);
            this.PerformRetreats(resultAttackerUnits, RetreatType.Involuntary, dice);

            List<Map.Advance> advanceable = new List<Map.Advance>();

            foreach (Map.Advance advance in orgAdvances)
            {
                if (advance.Attacker.Active && !resultAttackerUnits.Contains(advance.Attacker) && defenderUnitPos.Contains(advance.AdvanceLocation))
                {
                    advanceable.Add(advance);
                }
            }

			return advanceable;

		}

		/// <summary>
		/// Preview of combat fire that returns the advances still possible afterwards. The list
		/// named advanceable collects the ones ruled out, which are then removed from the result.
		/// An advance survives only if a damaged unit stands on its target hex, the attacker took
		/// fewer hits than its attacking strength, and the attacker is not among the damaged units.
		/// </summary>
		public List<Map.Advance> PredictionPerformCombatFire(List<Map.Attack> engage, Formation.FactionType attacker, Dice dice, CombatRoundType aRound)
		{
            List<Map.Advance> orgAdvances = GetAdvanceOpportunities(engage, attacker);

            var distributedAttacks = this.DistributeAttacks(engage, dice, false);

            SerializableDictionari<Unit, int> result = this.PerformAttacks(distributedAttacks, false, dice, true, false);

            List<Unit> damagedUnits = PredictionResolveHits(result, dice, attacker, false);

            List<Map.Advance> advanceable = new List<Map.Advance>();

            foreach (Map.Advance advance in orgAdvances)
            {
                var canAdvance = false;
                foreach (Unit damaged in damagedUnits)
                {
                    if (advance.AdvanceLocation == damaged.CurrentHex)
                    {
                        canAdvance = true;
                    }
                }
                foreach (KeyValuePair<Unit, int> hit in result)
                {
                    if (advance.Attacker == hit.Key && hit.Value >= advance.Attacker.AttackingStrength)
                    {
                        canAdvance = false;
                    }
                }
                if (damagedUnits.Contains(advance.Attacker))
                {
                    canAdvance = false;
                }
                if (!canAdvance)
                {
                    advanceable.Add(advance);
                }
            }

            foreach (Map.Advance advance in advanceable)
            {
                orgAdvances.Remove(advance);
            }
			return orgAdvances;
		}

		/// <summary>
		/// Clears the per-combat flags on every unit in play, and their damages when asked, then
		/// tells the listener's view which unit IDs were reset. A listener must be set.
		/// </summary>
		public void ResetUnitsAfterCombat(bool resetDamages = false)
		{
			var toReset = new List<int>();
			foreach (Unit unit in this.state.Map.UnitsInPlay)
			{
				toReset.Add(unit.ID);

				unit.HasAdvanced = false;
				unit.initiatedCombatFirst = false;
				unit.initiatedCombatSecond = false;
				unit.justRallied = false;
				unit.secondRound = false;
				if (resetDamages) {
					unit.ResetDamages ();
				}
			}
            EventListener.CombatEndedEvent(this, new CombatEndedEventArgs(this.State, toReset));
        }

		/// <summary>
		/// Query loop for moving the units of one formation that have movement left; each is
		/// flagged WasTurn. A pick computes its legal paths, may take an automatic night rally,
		/// then asks for an end hex and records the move, exit or map entry. Undo at the unit
		/// question pops the last unit's move together with its night rally. Returns false only
		/// after SaveAndQuit.
		/// </summary>
		public bool ResolveMovement(Formation formation)
        {
			var unitsAvailable = new List<int>();
			foreach (var unit in this.state.ActiveUnits)
			{
				if (unit.Formation.Equals(formation) && unit.Movement > 0)
				{
					unitsAvailable.Add(unit.ID);
					unit.WasTurn = true;
				}
			}

			var unitsSelected = new List<int>();
			// Limits how many Different replies the non-player side may give before movement ends.
			var movesUnitsAvailable = unitsAvailable.Count;
			var moveCount = 0;
			state.Phase["unitsAvailable"] = unitsAvailable;
			state.Phase["unitsSelected"] = unitsSelected;

            ControllerReply reply;
            bool finishedMoving = false;
            while (!finishedMoving)
			{
				state.Phase.Query = QueryType.SelectUnitForMove;
				reply = this.PerformPhaseQuery();

                Unit selectedUnit = this.state.PhaseSelectedUnit();
				if(reply == ControllerReply.Quit || reply == ControllerReply.Async)
				{
					this.SaveAndQuit(reply);
					return false;
				}
				if(reply == ControllerReply.Finished)
				{
					finishedMoving = true;
					break;
				}
				if (reply == ControllerReply.Undo)
				{
                    
					if (((List<int>) state.Phase["unitsSelected"]).Count > 0)
					{
                        int unitID = ((List<int>) state.Phase["unitsSelected"]).LastOne();
						((List<int>) state.Phase["unitsSelected"]).Remove(unitID);
						((List<int>) state.Phase["unitsAvailable"]).Add(unitID);

						state.UndoLastAction();
						// A night rally recorded when the unit was selected goes back with its move.
						if (state.UndoableActionExists() && state.Actions.LastOne() is RallyAction && state.Actions.LastOne().UnitID == unitID)
							state.UndoLastAction();
                    }
				}
				else if (reply == ControllerReply.Selected)
				{
					var legalMoves = this.state.Map.GetLegalMoves(selectedUnit, this.state.Dice);

					endSpaceToPath = new SerializableDictionari<int, Hexgrid.Path>();

					var endSpaces = new List<int>();
					foreach (var path in legalMoves)
					{
						// Only the first path found to each end hex is kept.
						if (!endSpaces.Contains(path.EndSpace))
						{
							endSpaces.Add(path.EndSpace);
							endSpaceToPath.Add(path.EndSpace, path);
						}
					}
						var exitHex = -1;

						if (endSpaces.Count > 0)
						{
							// Only the first end hex that is also an exit hex for the unit's side
							// is tracked as the exit choice.
							List<int> exits = endSpaces.Intersect(this.state.ExitHexes(selectedUnit.Formation.Faction)).ToList();

                            if (exits.Count > 0)
							{
								exitHex = exits[0];
							}
						}

						// Never changed below, so the rally branch matches only a selected space
						// of -1.
						var rallyHex = -1;
						RallyAction nightRally = null;

                        // At night, a unit with 2 or more demoralizations that has not just
                        // rallied and sees no enemy rallies at once, before its hex is asked. The
                        // rally is recorded so an undo can pop it.
                        if (this.state.TurnType == HourType.Night && selectedUnit.Demoralizations >= 2 && !selectedUnit.justRallied
							&& !this.state.Map.HasEnemiesInLOS(selectedUnit))
						{
							nightRally = new RallyAction (selectedUnit, selectedUnit.PipsToRally ());
							this.RecordAction(nightRally);
							this.DoAction(nightRally);
						}
					
					if (endSpaces.Count > 0)
					{
						var choiceAction = new UnitChoiceAction(selectedUnit, false, endSpaces);
						this.DoAction(choiceAction);

						state.Phase.Query = QueryType.SelectHexForMove;
						state.Phase["spacesAvailable"] = endSpaces;
						SelectedUnitAndWaitingForInput = true;
						reply = this.PerformPhaseQuery();
						SelectedUnitAndWaitingForInput = false;
						var spaceProps = (SerializableObject)state.Phase["selectedSpace"];

						int selectedSpace = spaceProps.myInt;

                        if (reply == ControllerReply.Quit || reply == ControllerReply.Async)
						{
							this.SaveAndQuit(reply);
							return false;
						}
						if (reply == ControllerReply.Finished)
						{
							finishedMoving = true;
							break;
						}
						// Undo at the hex question pops this pick's night rally and asks for a
						// unit again. The unit stays available because it has not yet been removed
						// from the list.
						if (reply == ControllerReply.Undo)
						{
							if (nightRally != null)
								state.UndoLastAction();
							continue;
						}
						else
						{
							// A Different reply also drops this pick's night rally. The player is
							// simply asked again; the other side is limited by moveCount.
							if (reply == ControllerReply.Different)
							{
								if (nightRally != null)
									state.UndoLastAction();
					            if(state.IsPlayerTurn())
					                continue;

								// Example: with 3 units available, the other side's fourth
								// Different reply ends the movement.
								moveCount += 1;
								if (moveCount > movesUnitsAvailable)
								{
									finishedMoving = true;
									break;
								}
								else
								{
									continue;
								}
							}

							if (reply != ControllerReply.Selected)
							{
								throw new InvalidOperationException("Neutral controller reply for SelectUnitForMove");
							}
							if (selectedSpace == rallyHex)
							{
								var rallyAction = new RallyChoiceAction(selectedUnit);
								this.DoAction(rallyAction);
								this.RecordAction(rallyAction);
							}
							else if (selectedSpace == exitHex)
							{
								// Moves the unit along the exit path first, then takes it off the
								// map with a recorded ExitAction.
								var exitPath = endSpaceToPath[exitHex];
								ActionList actions = this.state.Map.MoveUnit(selectedUnit, exitPath, false, false);
								RecordActions(actions);
								ExitAction exitAction = new ExitAction(selectedUnit);
								this.DoAction(exitAction);
								this.RecordAction(exitAction);
							}
							else
							{
								var selectedPath = endSpaceToPath[selectedSpace];
								// A unit not yet on the map is first entered at its path's
								// starting hex, and the entry is recorded.
								if (this.state.Map.UnitLocation(selectedUnit) < 0)
								{
									// haven't entered the map yet
									EnterAction enterAction = this.state.Map.AddUnit(selectedUnit, selectedPath.StartingSpace);
									this.RecordAction(enterAction);
								}
								
                                // A unit that has not just rallied moves along the chosen path
                                // unchanged.
                                if (!selectedUnit.justRallied)
								{
									selectedUnit.Rested = false;
									ActionList actions = this.state.Map.MoveUnit(selectedUnit, selectedPath, false, false);
									RecordActions(actions);
								}
								else
								{
                                    selectedUnit.Rested = false;
                                    selectedPath.Add(selectedPath[0]);

                                    // The path's start is replaced by the hex numbered one lower
                                    // when that is a neighbour, else one higher, and the old start
                                    // is added as the last step, so the move ends on the hex it
                                    // started from.
                                    if (this.state.Map.Hexgrid.HexNeighborIndex(selectedPath[0], selectedPath[0] - 1) != -1)
                                    {
                                        selectedPath[0] = selectedPath[0] - 1;
                                    }
                                    else
                                    {
                                        selectedPath[0] = selectedPath[0] + 1;
                                    }
                                    
									ActionList actions = this.state.Map.MoveUnit(selectedUnit, selectedPath, false, false);
									RecordActions(actions);

                                }
							}
						}
					}
					else
					{
						// No reachable hex: the view is told which unit occupies the unit's first
						// entry hex.
						List<int> startingHex = this.state.Map.GetStartingHexList(selectedUnit, true);
						string str = selectedUnit + "'s entry hex  is occupied by "+ this.state.Map.UnitAtHex(startingHex[0]);
						
						Debug.LogError(str);
						EventListener.ReadOutEvent(this, new ReadOutEventArgs(str));
					}
					
               

					((List<int>)state.Phase["unitsAvailable"]).Remove(selectedUnit.ID);
					// A unit with no move or night rally recorded has nothing for Undo to take back.
					if (endSpaces.Count > 0 || nightRally != null)
						((List<int>)state.Phase["unitsSelected"]).Add(selectedUnit.ID);

					// Reset after every pick so no rally space carries over to the next unit.
					state.Phase["rallySpace"] = -1;
				}
				else
				{
					throw new InvalidOperationException("Neutral controller reply for SelectUnitForMove");
				}
			}

			this.state.ExecuteTransientActions();
			this.state.CommitActions();

			return true;
		}

		private void UpdateUnitPosition(Unit unit, int hex)
		{
		}

		/// <summary>
		/// A turn ends only with the victory evaluation, which also decides GameEnded.
		/// </summary>
		private void EndTurn()
		{
			EvaluateGameOver();
		}


		/// <summary>
		/// Declares the active faction the winner on victory points, using the scenario's first
		/// victory check. The outcome is recorded, but GameEnded is not set here.
		/// </summary>
		public void AutoWin()
		{
			Formation.FactionType winner = this.state.ActiveFaction;
			VictoryType victory = VictoryType.VictoryPoints;
			VictoryCheck check = this.state.Scenario.VictoryChecks[0];

			EndTurnAction action = new EndTurnAction(victory, winner, check);
			this.DoAction(action);
			this.RecordAction(action);
		}

		/// <summary>
		/// Runs the scenario checks due on the current turn; the first condition met ends the game
		/// with its faction and victory type. If none is met on the scenario's ending turn, the
		/// game ends in a draw. An EndTurnAction is applied and recorded every time, carrying
		/// StillInProgress when play goes on, and either the check that ended the game or the last
		/// check due this turn, or null when none was due.
		/// </summary>
		public bool EvaluateGameOver()
		{
			Formation.FactionType winner = Formation.FactionType.Neutral;
			VictoryType victory = VictoryType.StillInProgress;
			VictoryCheck eligableCheck = null;
			
			foreach (var check in this.state.Scenario.VictoryChecks)
			{
                VictoryCheck.VictoryCondition victoryCondition = null;
				if(check.Turn == this.state.Turn)
				{
					eligableCheck = check;
					victoryCondition = check.Evaluate(this.state, false);
				}
				if(victoryCondition != null)
				{
					winner = victoryCondition.Faction;
                    Debug.LogError(winner + " WON condition:" + victoryCondition);

                    victory = victoryCondition.Victory;
					GameEnded = true;
					break;
				}
			}

			if (!GameEnded && this.state.Turn == this.state.Scenario.EndingTurn)
			{
				winner = Formation.FactionType.Neutral;
				victory = VictoryType.Draw;
				GameEnded = true;
			}


			EndTurnAction endOfDayAction = new EndTurnAction(victory, winner, eligableCheck);
			this.DoAction(endOfDayAction);
			this.RecordAction(endOfDayAction);
			this.Victory = victory;

			return GameEnded;
		}


        #endregion // Private Helper Methods

        #region Transient Action Handling

        public void SetCombatLog(CombatLog log)
        {
            this.combatLog = log;
        }

		/// <summary>
		/// Applies a bombardment choice, and does nothing if the chosen hex is empty. It makes one
		/// roll per strength point at chance plus distance modifier. With hits, the target takes
		/// them and resolves bombardment demoralization, and a BombardmentAction is applied and
		/// recorded; a shattered target may lose an extra point and is then shattered. With no
		/// hits, a zero-effect BombardmentAction is still recorded.
		/// </summary>
		public void ExecuteBombardmentChoiceAction(BombardmentChoiceAction action)
		{
			var bombarder = this.state.UnitWithID(action.UnitID);
			var target = this.state.Map.UnitAtHex(action.BombardingSpace);
			if (target == null)
            {
                return;
            }

			int shots = 0;
			int distance = this.state.Map.DistanceBetweenUnits(bombarder, target);
			int chance = this.state.Map.DetermineChanceToHit(bombarder, target, AttackType.Bombardment);
			int dist = Rules.Instance.GetBombardmentModifier(distance, chance);
			for (int i = 0; i < bombarder.Strength; i++)
			{
				if (bombarder.FireStrengthPoint(this.state.Dice.Roll0_9(), chance + dist))
				{
					shots++;
				}
			}
			if (shots > 0)
			{
				HitAction hitAction = target.AddHits(shots);
				this.RecordAction(hitAction);
				DemoralizeAction demoralizeAction = target.ResolveBombardmentHits(this.state.Dice);
				int demoralized = 0;
				if (demoralizeAction != null)
				{
					demoralized = demoralizeAction.Pips;
				}
				BombardmentAction action1 = new BombardmentAction(bombarder, target, chance + dist, bombarder.Strength, shots, demoralized);
				this.DoAction(action1);
				this.RecordAction(action1);
				if (chance + dist <= 0)
				{
					Debug.LogError("MAJOR FAIL! chance=" + chance + " mod=" + dist);
				}
				if (demoralized > 0)
				{
					if (combatLog != null)
					{
						// The hit chance is printed with a literal 0 appended, so a chance of 6
						// reads as 60%.
						combatLog.bombardmentStrings.Add(GameController.PrintName(bombarder) + " has bombarded " + GameController.PrintName(target) + "(" + (chance + dist) + "0% hit chance): " + demoralized + " demoralized.");
					}
				}
				else
				{
					if (combatLog != null)
					{
						combatLog.bombardmentStrings.Add(GameController.PrintName(bombarder) + " has bombarded " + GameController.PrintName(target) + "(" + (chance + dist) + "0% hit chance): no effect.");
					}
				}
				// Recorded after the BombardmentAction; RecordAction skips it when no
				// demoralization came out.
				this.RecordAction(demoralizeAction);

				if (target.IsShattered)
				{
                    if (state.Map.ExtraRetreatSPTest(target))
                    {
                        DamageAction damageAction = target.ResolveShatterHit();
                        RecordAction(damageAction);
                    }
                    ShatterAction shatterAction = new ShatterAction(target, action.BombardingSpace, this.state.Map.PreCombatApproachFiresInvolvingUnit(target));
					this.RecordAction(shatterAction);
					this.DoAction(shatterAction);
				}
			}
			else
			{
				if (chance + dist <= 0)
				{
					Debug.LogError("MAJOR FAI! chance=" + chance + " mod=" + dist);
				}
				BombardmentAction action1 = new BombardmentAction(bombarder, target, chance + dist, bombarder.Strength, shots, 0);
				this.DoAction(action1);
				this.RecordAction(action1);
				if (combatLog != null)
				{
					combatLog.bombardmentStrings.Add(GameController.PrintName(bombarder) + " has bombarded " + GameController.PrintName(target) + "(" + (chance + dist) + "0% hit chance): no effect.");
				}

			}
		}

        public void ExecuteUnitChoiceAction(UnitChoiceAction action)
        {
        }

        /// <summary>
        /// Sets the opt-out flag on each unit named in the choice. AttackerOptOut cleared every
        /// flag before the choices were made.
        /// </summary>
        public void ExecuteOptOutOfCombatAction(OptOutOfCombatAction anAction)
        {
            foreach (var idx in anAction.UnitIDs)
            {
                Unit unit = this.state.UnitWithID(idx);
                unit.OptedOutOfCombat = true;
            }
        }

        /// <summary>
        /// The rally takes place only on a passed morale check, and then it is recorded and
        /// applied. Units of one strength point must never get here.
        /// </summary>
        public void ExecuteRallyChoiceAction(RallyChoiceAction anAction)
        {
            UnityEngine.Debug.Log("Execute Rally Choice Action");
            Unit unit = this.State.UnitWithID(anAction.UnitID);
            Utilities.DebugAssert(unit.Strength > 1, "Shattered units with one SP may never Rally");
          
            if (unit.MoraleCheck(this.state.Dice.Roll0_9()))
            {
                RallyAction action = new RallyAction(unit, unit.PipsToRally());
                this.RecordAction(action);
                this.DoAction(action);
            }
        }

        /// <summary>
        /// Gives each chosen unit its hostile hexes, then runs all the choices as one voluntary
        /// retreat in dice order.
        /// </summary>
        public void ExecuteRetreatChoiceAction(RetreatChoiceAction action)
        {
            
            var retreatingUnits = new List<Unit>();
            foreach (var idx in action.UnitIDs)
            {
                Unit unit = this.state.UnitWithID(idx);
                this.state.Map.SetHostileHexes(unit);
                retreatingUnits.Add(unit);
            }

            if (retreatingUnits.Count > 0)
            {
                this.PerformRetreats(retreatingUnits, RetreatType.Voluntary, this.state.Dice);
            }

        }

        /// <summary>
        /// Exact-type dispatch for the transient choice actions recorded by the phase loops; any
        /// other type throws.
        /// </summary>
        public void ExecuteTransientAction(TransientAction anAction)
        {
                   
            var type = anAction.GetType();
            if (type == typeof(BombardmentChoiceAction))
            {
                this.ExecuteBombardmentChoiceAction((BombardmentChoiceAction) anAction);
            }
            else if (type == typeof(OptOutOfCombatAction))
            {
                this.ExecuteOptOutOfCombatAction((OptOutOfCombatAction)anAction);
            }
            else if (type == typeof(RallyChoiceAction))
            {
                this.ExecuteRallyChoiceAction((RallyChoiceAction)anAction);
            }
            else if (type == typeof(RetreatChoiceAction))
            {
                this.ExecuteRetreatChoiceAction((RetreatChoiceAction) anAction);
            }
            else if (type == typeof(UnitChoiceAction))
            {
                this.ExecuteUnitChoiceAction((UnitChoiceAction) anAction);
            }
            else
            {
                throw new ArgumentException("Cannot handle transient action: " + anAction);
            }
        }

        #endregion

        /// <summary>
        /// With saveOnQuit set, UploadCheck is raised, and an Async reply parks the loop waiting
        /// for multiplayer while any other reply ends the game. Without it, every reply ends the
        /// game.
        /// </summary>
        private void SaveAndQuit(ControllerReply aReply)
        {
            if (saveOnQuit)
            {
                UnityMain.UploadCheck = true;

                if (aReply == ControllerReply.Async)
                    isWaitingForMP = true;
                else 
                    GameEnded = true;
            }
            else
            {
                GameEnded = true;
            }
        }

        /// <summary>
        /// Gives the game id followed by the state's own text, which DoAction stores as the debug
        /// status.
        /// </summary>
        public override string ToString()
        {
            StringBuilder mySb = new StringBuilder("Game");
            mySb.Append(" guid= " + this.gameGuid);
            mySb.Append(" " + state);
            return mySb.ToString();
        }
    }
}
