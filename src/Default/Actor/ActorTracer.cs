using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Akka.Actor;
using Akka.Event;
using Akka.Util.Internal;

namespace Petabridge.Cmd.Host.Default.Actor
{
    /// <summary>
    /// Class responsible for tracing the tree of <see cref="ActorGraphNode"/> objects
    /// rooted at <see cref="_tree"/> in order to discover all of them and report them
    /// to the notifier as a <see cref="CompletedTrace"/> message.
    /// </summary>
    internal class ActorTracer : ReceiveActor, IWithUnboundedStash
    {
        /// <summary>
        /// Set once in the constructor; every child tracer spawned at depth 0 is created with this
        /// same value.
        /// </summary>
        public TimeSpan MinTraversalTime { get; }

        /// <summary>
        /// Without system actors the walk starts at the user guardian; with them it starts at the
        /// lookup root, which sits above both the user and system guardians.
        /// </summary>
        public static ActorPath DefaultRootActorPath(ActorSystem sys, bool includeSystem = false)
        {
            var extended = sys.AsInstanceOf<ExtendedActorSystem>();
            if (!includeSystem)
            {
                return extended.Guardian.Path;
            }
            else
            {
                return extended.LookupRoot.Path;
            }
        }


        public const int DefaultDepth = 2;

        /// <summary>
        /// Not read by the command host; the values shrink as the key grows, from 10 seconds at key 0
        /// down to half a second at key 3.
        /// </summary>
        public static readonly Dictionary<int, TimeSpan> TraversalTimes = new Dictionary<int, TimeSpan>
        {
            {0, TimeSpan.FromSeconds(10)},
            {1, TimeSpan.FromSeconds(5.0)},
            {2, TimeSpan.FromSeconds(1.0)},
            {3, TimeSpan.FromSeconds(.5d)},
        };


        /// <summary>
        /// Message we'll use to help us determine if an actor is dead or not.
        /// </summary>
        public const string SanityCheckMessageId = "sanity-check";

        private readonly ILoggingAdapter _log = Context.GetLogger();

        private readonly bool _canIncreaseTime;

        private readonly int _maxDepth;

        private readonly IActorRef _notifier;

        private readonly ActorGraphNode _tree;

        private int _pendingOperations = 0;

        public ActorTracer(ActorGraphNode parent, ActorPath currentRoot, int maxDepth, IActorRef notifier,
            bool canIncreaseTime, TimeSpan minTraversalTime, int currentDepth = 0)
        {
            // Any negative depth falls back to DefaultDepth, so -1 means a depth of 2.
            _maxDepth = maxDepth >= 0 ? maxDepth : DefaultDepth;
            // A null root means the user guardian; system actors are not included here.
            currentRoot = currentRoot ?? DefaultRootActorPath(Context.System);

            _tree = new ActorGraphNode(currentRoot, parent);
            _canIncreaseTime = canIncreaseTime;
            _notifier = notifier;

            MinTraversalTime = minTraversalTime;

            // initially starts with the min traversal time
            TraversalTime = MinTraversalTime;

            // set the spurious wakeup timer to the traversal time
            Context.SetReceiveTimeout(TraversalTime);
            // Registers the initial behaviour; nothing happens until RootTrace or StartTrace
            // arrives.
            WaitingForTrace(currentDepth);
        }

        public TimeSpan TraversalTime { get; }

        public IStash Stash { get; set; }

        /// <summary>
        /// Actor waits for a message to arrive telling it to start
        /// locating all of the actors inside an Akka.NET <see cref="ActorSystem"/>
        /// </summary>
        public void WaitingForTrace(int currentDepth)
        {
            // Accepted and ignored so IncreaseTime reports from child tracers don't land in
            // unhandled messages.
            Receive<IncreaseTime>(_ => { });

            Receive<RootTrace>(t =>
            {
                // used to kick off root-level actor refs (they're special)
                Self.Tell(new StartTrace(_tree, currentDepth));
            });

            Receive<StartTrace>(trace =>
            {
                // the whole idea here is to see if all of the immediate children
                // of this actor to see if they're alive or not
                // we need to wait before the response comes back though - when actors
                // are waiting for their child actors to respond, they'll get the messages
                // out of order
                Context.ActorSelection(trace.TargetNode.Path / "*").Tell(new Identify(trace.TargetNode.Path), ActorRefs.NoSender);

                if (_canIncreaseTime)
                {
                    _notifier.Tell(IncreaseTime.Instance);
                }

                // Stacked so that RunTrace can UnbecomeStacked back to this behaviour once its
                // subtree is done or times out.
                BecomeStacked(() => { RunTrace(trace.TargetNode, trace.TargetDepth); });
            });

            Receive<CompletedTrace>(c =>
            {
                _pendingOperations--;
                // The indexer overwrites the placeholder node added when the child was first
                // identified; Add would throw on the duplicate name.
                _tree.Children[c.Root.Name] = c.Root;

                // The tracer stops only at exactly zero; a completion arriving with no pending
                // operation takes the counter negative and never reaches it again.
                if (_pendingOperations == 0)
                {
                    // finished - no more pending ops
                    // send the final trace back to the notifier
                    _notifier.Tell(new CompletedTrace(_tree));
                    Context.Stop(Self);
                }
            });

            Receive<EmptyTrace>(t =>
            {
                _log.Warning("Received empty trace for {0}... Should only be reserved for root actors", t.Root.Path);
                // An empty trace still counts as a finished operation so the parent is not left
                // waiting on it.
                _pendingOperations--;
                if (_pendingOperations == 0)
                {
                    // finished - no more pending ops
                    // send the tree that we did build back to the notifier
                    _notifier.Tell(new CompletedTrace(_tree));
                    Context.Stop(Self);
                }
            });

            // should only happen if the dispatcher has a disctinct failure mode
            // (i.e. it doesn't submit the actor queue task to the threadpool or otherwise
            // notify the actor it was interested in a particular message
            // or if there are no threads available in the threadpool)
            Receive<ReceiveTimeout>(t =>
            {
                // The partial tree gathered so far is reported rather than nothing, and the tracer
                // then stops.
                _notifier.Tell(new CompletedTrace(_tree));
                Context.Stop(Self);
            });
        }

        public void RunTrace(ActorGraphNode currentNode, int currentDepth)
        {
            // expected response - root must always be running
            Receive<ActorIdentity>(identity => identity.MessageId.Equals(currentNode.Path), identity =>
            {
                // this branch is only reached if the actor identity ActorGraphNode.Path == childIdentity.MessageId
                // no actor path could ever be null - this is the scenario in which we're dealing with a Deadletter actor
                // These sorts of messages can be sent when we disable logging in our actor systems for messages that 
                // are sent to an actor that doesn't exist - a normal occurrence given the nature of this type.
                if (identity.Subject == null)
                {
                    // root actor was null - possibly a watch trace?
                    if (currentDepth == 0)
                    {
                        // A null subject at depth 0 may mean the root has no children; a second
                        // Identify to the root itself checks whether the root is alive.
                        Context.ActorSelection(currentNode.Path).Tell(new Identify(SanityCheckMessageId), ActorRefs.NoSender);
                    }
                    else
                    {
                        // At deeper levels an unanswered Identify just ends this level, returning
                        // to the previous behaviour and replaying stashed traces.
                        UnbecomeStacked();
                        Stash.Unstash();
                    }
                }

                else if (identity.Subject.Equals(Self))
                {
                    // no point in following our tail recursively
                }
                else
                {
                    // Current path is valid
                    // create a new node for this identity subject
                    var childNode = new ActorGraphNode(identity.Subject.Path, currentNode);
                    // Add throws if two children share a name; the CompletedTrace handlers use the
                    // indexer instead.
                    currentNode.Children.Add(childNode.Name, childNode);

                    // perform another trace underneath this node as the parent
                    if (currentDepth < _maxDepth)
                    {
                        // Each root-level child gets its own tracer actor, so top-level branches
                        // are traced concurrently; deeper levels are traced inside this actor.
                        if (currentDepth == 0)
                        {
                            // root-level children get their own tracer
                            var childTracer = Context.ActorOf(
                                Props.Create(() => new ActorTracer(childNode, identity.Subject.Path, _maxDepth, Self, true,
                                        MinTraversalTime, currentDepth + 1)));

                            // notify the child actor with a special message type to tell it
                            // to start tracing from its own root
                            childTracer.Tell(RootTrace.Instance);
                            // counted here and paired with the child's CompletedTrace decrement
                            _pendingOperations++;

                            // we add this little bit of provisioning to make sure that we don't hit the root
                            // of our actor tree too early; helps us wait for the max time we're going to
                            // need for all of our actor to Identify themselves
                            Context.SetReceiveTimeout(Context.ReceiveTimeout + TraversalTime);
                        }
                        else
                        {
                            // tell the root tracer that a new traversal has been kicked off
                            _notifier.Tell(IncreaseTime.Instance);

                            // Posted to self, then stashed by the StartTrace handler below until
                            // this level finishes.
                            Self.Tell(new StartTrace(childNode, currentDepth + 1));
                        }
                    }
                }
            });

            // response to the sanity check
            Receive<ActorIdentity>(identity => identity.MessageId.Equals(SanityCheckMessageId), identity =>
            {
                // The top-level node (parent/root of the traces) is unreachable when no subject came back.
                // Report an empty trace in that case to short-circuit the traversal
                if (identity.Subject == null)
                {
                    // Reported to the notifier rather than handled here, so the parent tracer
                    // decrements its pending count either way.
                    _notifier.Tell(new EmptyTrace(currentNode));
                }
                else
                {
                    _notifier.Tell(new CompletedTrace(currentNode));
                }
                // After the sanity check answers, this tracer's job is over whichever way the
                // check went.
                Context.Stop(Self);
            });

            // shouldn't ever happen, but just in case we get something funky
            Receive<ActorIdentity>(identity =>
                _log.Warning("Received unexpected ActorIdentity: [Id={0}, Subject={1}]", identity.MessageId,
                    identity.Subject));

            Receive<IncreaseTime>(_ => { });

            Receive<StartTrace>(trace =>
            {
                // Each deferred trace is counted here and paired with one CompletedTrace decrement
                // below.
                _pendingOperations++;
                Stash.Stash();
            });

            Receive<CompletedTrace>(trace =>
            {
                _pendingOperations--;
                currentNode.Children[trace.Root.Name] = trace.Root;

                // once we've completed all of the operations, go back to the previous behavior
                if (_pendingOperations == 0)
                {
                    // Returning to WaitingForTrace before unstashing means the replayed StartTrace
                    // messages begin new stacked traces.
                    Context.UnbecomeStacked();
                    // let the parent continue processing this operation's siblings
                    Stash.Unstash();
                }
            });

            // No reply within the timeout ends this level with whatever children were found.
            Receive<ReceiveTimeout>(t =>
            {
                UnbecomeStacked();
                Stash.Unstash();
            });
        }


        /// <summary>
        /// Internal to the tracer; distinct from ActorCmdMsgs.StartTrace, which is the operator's
        /// request.
        /// </summary>
        internal class StartTrace : INoSerializationVerificationNeeded
        {
            public StartTrace(ActorGraphNode targetNode, int targetDepth)
            {
                TargetNode = targetNode;
                TargetDepth = targetDepth;
            }

            public ActorGraphNode TargetNode { get; }
            public int TargetDepth { get; }
        }

        internal class RootTrace : INoSerializationVerificationNeeded
        {
            private RootTrace()
            {
            }

            /// <summary>
            /// Singleton with a private constructor, so every use shares this one instance.
            /// </summary>
            public static readonly RootTrace Instance = new RootTrace();
        }

        /// <summary>
        /// Sent by child tracers to the notifier; the tracer's handlers accept it without acting on
        /// it.
        /// </summary>
        private class IncreaseTime : INoSerializationVerificationNeeded
        {
            private IncreaseTime()
            {
            }

            public static readonly IncreaseTime Instance = new IncreaseTime();
        }

        /// <summary>
        /// Denotes that a (sub-)tree of actors is completed.
        /// </summary>
        internal class CompletedTrace : INoSerializationVerificationNeeded
        {
            /// <summary>
            /// Root is the finished subtree; the receiver stores it under Root.Name in its own
            /// node's children.
            /// </summary>
            public CompletedTrace(ActorGraphNode root)
            {
                Root = root;
            }

            /// <summary>
            /// Root of the completed (sub-)tree.
            /// </summary>
            public ActorGraphNode Root { get; }
        }

        /// <summary>
        /// Signal that an empty trace has been discovered
        /// </summary>
        internal class EmptyTrace : INoSerializationVerificationNeeded
        {
            public EmptyTrace(ActorGraphNode root)
            {
                Root = root;
            }

            public ActorGraphNode Root { get; }
        }
    }


}
