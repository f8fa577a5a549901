/* Stand-in for the game's API entities (Vintagestory.API.Common.Entities and the entity kinds in
 * Vintagestory.API.Common): position and motion, properties, behaviours, animation poses and the
 * members of agents and players the add-on reads. Plain fields the game fills in. */
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    /// <summary>Where an entity is, where it looks and how it moves.</summary>
    public partial class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;
        public Vec3d Motion = new();
        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>Y with the dimension's offset, as blocks of other dimensions are stored.</summary>
        public double InternalY => Y + Dimension * BlockPos.DimensionBoundary;
        public Vec3d XYZ => new(X, Y, Z);
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public EntityPos Copy() { var copy = (EntityPos)MemberwiseClone(); copy.Motion = Motion.Clone(); return copy; }
        /// <summary>This position moved the distance ahead along the view.</summary>
        public EntityPos AheadCopy(double offset)
        {
            var ahead = Copy();
            Vec3f view = GetViewVector();
            ahead.X += view.X * offset; ahead.Y += view.Y * offset; ahead.Z += view.Z * offset;
            return ahead;
        }
        public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos.X, pos.Y, pos.Z));
        public double SquareDistanceTo(Vec3d pos) => SquareDistanceTo(pos.X, pos.Y, pos.Z);
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public Vec3f GetViewVector() => GetViewVector(Pitch, Yaw);
        /// <summary>The unit vector of a pitch and yaw in radians.</summary>
        public static Vec3f GetViewVector(float pitch, float yaw)
        {
            float cosPitch = MathF.Cos(pitch);
            return new Vec3f(-cosPitch * MathF.Sin(yaw), MathF.Sin(pitch), -cosPitch * MathF.Cos(yaw));
        }
    }

    /// <summary>What the entity kind says, shared by its entities.</summary>
    public partial class EntityProperties
    {
        public AssetLocation Code;
        public double EyeHeight;
        public EntityClientProperties Client;
    }

    public partial class EntityClientProperties
    {
        public CompositeShape Shape;
        public Shape LoadedShapeForEntity;
        public EntityRenderer Renderer;
    }

    /// <summary>The properties for one side, with the behaviours made from them.</summary>
    public partial class EntitySidedProperties
    {
        public List<EntityBehavior> Behaviors = new();
    }

    public partial class EntityBehavior
    {
        public Entity entity;
        public EntityBehavior(Entity entity) => this.entity = entity;
        public virtual void OnGameTick(float deltaTime) { }
    }

    /// <summary>Why an entity went.</summary>
    public partial class EntityDespawnData { }

    public partial class Entity
    {
        public IWorldAccessor World;
        public AssetLocation Code;
        public EntityProperties Properties;
        public EntitySidedProperties SidedProperties;
        public IAnimationManager AnimManager;
        public Cuboidf CollisionBox, SelectionBox;
        public byte[] LightHsv;
        public bool Swimming, FeetInLiquid, OnGround, ShapeFresh;
        public double SwimmingOffsetY;
        public Vec3d LocalEyePos = new();
        public ITreeAttribute WatchedAttributes = new TreeAttribute();
        public T GetBehavior<T>() where T : class => SidedProperties?.Behaviors.OfType<T>().FirstOrDefault();
        /// <summary>The bone the shape names under a key of its attributes, or the default.</summary>
        public string GetBoneName(string key, string defaultName)
            => Properties?.Client?.LoadedShapeForEntity?.JointsByName?.ContainsKey(key) == true ? key : defaultName;
        public virtual string GetName() => Code?.ToShortString();
        /// <summary>Asks the renderer for a new mesh at its next frame.</summary>
        public virtual void MarkShapeModified() => ShapeFresh = false;
        public virtual void PlayEntitySound(string type, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 24) { }
        public virtual void TeleportTo(Vec3d position) => Pos.SetPos(position.X, position.Y, position.Z);
        public virtual void TeleportToDouble(double x, double y, double z) => Pos.SetPos(x, y, z);
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>What a mount offers its rider.</summary>
    public partial interface IMountable
    {
        Entity Entity { get; }
    }

    public partial class EntityAgent : Entity
    {
        public ItemSlot RightHandItemSlot, LeftHandItemSlot;
        public IMountable MountedOn;
    }

    public partial class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public Vec3d CameraPos = new();
    }

    public partial class EntityItem : Entity
    {
        public ItemSlot Slot = new DummySlot();
        public ItemStack Itemstack { get => Slot.Itemstack; set => Slot.Itemstack = value; }
    }

    /// <summary>What the controls ask an entity to do.</summary>
    public partial class EntityControls
    {
        public bool TriesToMove, Jump, Sneak, Sprint;
        public Vec3d FlyVector = new();
    }

    /// <summary>A shape: its elements, textures and joints.</summary>
    public partial class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new();
        public Dictionary<string, int> JointsByName = new();
        public ShapeElement[] Elements = [];
        /// <summary>The shape at a path (under shapes/, .json added), or null when it is missing or bad.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var path = shapePath.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            return api.Assets.TryGet(path)?.Data is { } data ? JsonUtil.FromBytes<Shape>(data) : null;
        }
        public static Shape TryGet(ICoreAPI api, string shapePath) => TryGet(api, new AssetLocation(shapePath));
    }

    /// <summary>An element of a shape, as a pose names it.</summary>
    public partial class ShapeElement
    {
        public string Name;
        public int JointId;
        /// <summary>The element's box, from corner to corner in sixteenths of a block.</summary>
        public double[] From, To;
        /// <summary>The element's own transform for this pose, into output.</summary>
        public float[] GetLocalTransformMatrix(int animVersion, float[] output = null, ElementPose tf = null)
        {
            output ??= Mat4f.Create();
            Mat4f.Identity(output);
            if (tf is not null)
            {
                Mat4f.RotateX(output, output, tf.degOffX * GameMath.DEG2RAD);
                Mat4f.RotateY(output, output, tf.degOffY * GameMath.DEG2RAD);
                Mat4f.RotateZ(output, output, tf.degOffZ * GameMath.DEG2RAD);
            }
            return output;
        }
    }

    /// <summary>The pose of one element in a frame.</summary>
    public partial class ElementPose
    {
        public ShapeElement ForElement;
        public float[] AnimModelMatrix = Mat4f.Create();
        public List<ElementPose> ChildElementPoses = new();
        public float degOffX, degOffY, degOffZ;
    }

    /// <summary>A point of a shape where something is attached.</summary>
    public partial class AttachmentPoint
    {
        public string Code;
        public double PosX, PosY, PosZ, RotationX, RotationY, RotationZ;
    }

    public partial class AttachmentPointAndPose
    {
        public float[] AnimModelMatrix = Mat4f.Create();
        public AttachmentPoint AttachPoint;
        public ElementPose CachedPose;
    }

    public partial interface IAnimator
    {
        float[] Matrices { get; }
        int MaxJointId { get; }
        ElementPose GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase);
        AttachmentPointAndPose GetAttachmentPointPose(string code);
    }

    public partial interface IAnimationManager
    {
        IAnimator Animator { get; }
    }

    /// <summary>An animator with its joint matrices and poses by name.</summary>
    public partial class AnimatorBase : IAnimator
    {
        public float[] TransformationMatrices = [];
        public Dictionary<string, ElementPose> PosesByName = new(StringComparer.InvariantCultureIgnoreCase);
        public Dictionary<string, AttachmentPointAndPose> AttachmentPointByCode = new();
        public float[] Matrices => TransformationMatrices;
        public int MaxJointId { get; set; }
        public ElementPose GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
            => PosesByName.FirstOrDefault(p => string.Equals(p.Key, name, stringComparison)).Value;
        public AttachmentPointAndPose GetAttachmentPointPose(string code) => AttachmentPointByCode.GetValueOrDefault(code);
    }
}

namespace Vintagestory.API.Client
{
    /// <summary>Draws an entity; the game's renderers derive from it.</summary>
    public abstract partial class EntityRenderer
    {
        public Entity entity;
        protected ICoreClientAPI capi;
        protected EntityRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
        public virtual void DoRender3DOpaque(float dt, bool isShadowPass) { }
        public virtual void Dispose() { }
    }
}
