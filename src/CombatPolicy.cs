/*
 * Holds every tunable combat value with its default and turns the set into a fixed binary payload
 * and back. Serialize writes a schema number followed by each value in one fixed order;
 * TryDeserialize checks the payload size, requires the same schema, reads the values in that same
 * order, rejects leftover bytes and then applies Validate's range checks. Adding a value means
 * writing it, reading it at the same position and raising SchemaVersion, so that payloads of the
 * other layout are rejected instead of misread.
 */
using System;
using System.IO;

namespace MELNOTO.BetterCombat
{
    public sealed class CombatPolicy
    {
        /// <summary>
        /// Written as the first four bytes of every payload and also registered with the policy
        /// registry as the schema number.
        /// </summary>
        public const int SchemaVersion = 6;
        /// <summary>
        /// Largest payload ValidatePayload accepts; the current layout needs far less, as worked
        /// out at Serialize.
        /// </summary>
        public const int MaximumBytes = 1024;

        /// <summary>
        /// Clients install a policy with this set to false while waiting for the server's policy.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Validate allows 0.05 to 1 here; the two stamina multipliers below allow 0 to 5.
        /// </summary>
        public float PerfectBlockWindow { get; set; } = 0.25f;
        public float BlockStaminaMultiplier { get; set; } = 1;
        public float PerfectBlockStaminaMultiplier { get; set; } = 1;
        /// <summary>
        /// Sent as one byte; Validate rejects a byte that names no BlockCancelMode member.
        /// </summary>
        public BlockCancelMode BlockCancel { get; set; } =
            BlockCancelMode.RecoveryOnly;
        public bool InstantBlockFacing { get; set; } = true;

        // Knockback defaults spare the player and bosses while retaining
        // visible staggering against normal enemies.
        public float PlayerKnockbackMultiplier { get; set; } = 0.35f;
        public float EnemyKnockbackMultiplier { get; set; } = 0.65f;
        public float BossKnockbackMultiplier { get; set; } = 0.35f;
        /// <summary>
        /// The three knockback multipliers must lie between 0 and 2, the speed between 0 and 20 and
        /// the duration limit between 0 and 1.
        /// </summary>
        public float KnockbackSpeed { get; set; } = 8f;
        public float KnockbackDurationLimit { get; set; } = 0.25f;

        public float DodgeStaminaMultiplier { get; set; } = 1;
        public float PerfectDodgeRefundMultiplier { get; set; } = 1;

        public float MeleeStaminaMultiplier { get; set; } = 1;
        public float BowStaminaMultiplier { get; set; } = 1;
        public float SpearStaminaMultiplier { get; set; } = 1;
        /// <summary>
        /// Validate accepts 0 to 89, stopping short of 90.
        /// </summary>
        public float MeleeVerticalAngle { get; set; } = 55f;
        public float MeleeCharacterRadiusBonus { get; set; } = 0.08f;

        /// <summary>
        /// Stored as one byte like BlockCancel and checked against its enum the same way.
        /// </summary>
        public BowTrajectoryMode BowTrajectory { get; set; } =
            BowTrajectoryMode.Progressive;
        /// <summary>
        /// The three progressive values have their own ranges in Validate, and the aim elevation
        /// alone may be negative, from -0.2 to 0.2.
        /// </summary>
        public float ProgressiveBowVelocityBonus { get; set; } = 10f;
        public float ProgressiveBowGravityMultiplier { get; set; } = 2.75f;
        public float ProgressiveBowAimElevation { get; set; } = 0.05f;
        /// <summary>
        /// The velocity multipliers must be at least 0.25, while the gravity ones may go down to 0;
        /// all four stop at 4.
        /// </summary>
        public float BowVelocityMultiplier { get; set; } = 1;
        public float BowGravityMultiplier { get; set; } = 1;
        public float SpearVelocityMultiplier { get; set; } = 1;
        public float SpearGravityMultiplier { get; set; } = 1;

        /// <summary>
        /// Limited to 0 through 1.
        /// </summary>
        public float ArrowRecoveryChance { get; set; } = 0.25f;

        // Defensive combat state cannot survive a run ended while guarding or
        // dodging; it is cleared after this delay.
        public float CombatClearDelaySeconds { get; set; } = 4f;

        /// <summary>
        /// Produces the payload sent over the network and compared byte for byte by the server: 24
        /// floats at 4 bytes, 2 bools and 2 enum bytes at 1 byte each, plus the 4-byte schema, make
        /// 104 bytes.
        /// </summary>
        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Schema 6 carries the combat reset delay.  Never reinterpret
                // a policy written with another schema.
                writer.Write(SchemaVersion);
                // Field order here must match the object initializer in TryDeserialize exactly,
                // because nothing in the payload names the fields.
                writer.Write(Enabled);
                writer.Write(PerfectBlockWindow);
                writer.Write(BlockStaminaMultiplier);
                writer.Write(PerfectBlockStaminaMultiplier);
                // Each enum is narrowed to a single byte.
                writer.Write((byte)BlockCancel);
                writer.Write(InstantBlockFacing);
                writer.Write(PlayerKnockbackMultiplier);
                writer.Write(EnemyKnockbackMultiplier);
                writer.Write(BossKnockbackMultiplier);
                writer.Write(KnockbackSpeed);
                writer.Write(KnockbackDurationLimit);
                writer.Write(DodgeStaminaMultiplier);
                writer.Write(PerfectDodgeRefundMultiplier);
                writer.Write(MeleeStaminaMultiplier);
                writer.Write(BowStaminaMultiplier);
                writer.Write(SpearStaminaMultiplier);
                writer.Write(MeleeVerticalAngle);
                writer.Write(MeleeCharacterRadiusBonus);
                writer.Write((byte)BowTrajectory);
                writer.Write(ProgressiveBowVelocityBonus);
                writer.Write(ProgressiveBowGravityMultiplier);
                writer.Write(ProgressiveBowAimElevation);
                writer.Write(BowVelocityMultiplier);
                writer.Write(BowGravityMultiplier);
                writer.Write(SpearVelocityMultiplier);
                writer.Write(SpearGravityMultiplier);
                writer.Write(ArrowRecoveryChance);
                writer.Write(CombatClearDelaySeconds);
                // Copies out the stream's contents before the using blocks close the stream.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns false with error text and a null policy on any failure; policy is set only after
        /// every check passes.
        /// </summary>
        public static bool TryDeserialize(byte[] bytes, out CombatPolicy policy,
            out string error)
        {
            policy = null;
            // Size checks run before any decoding, so a null, empty or oversized array never
            // reaches the reader.
            error = ValidatePayload(bytes);
            if (error.Length != 0) return false;
            try
            {
                using (var reader = new BinaryReader(
                    new MemoryStream(bytes, false)))
                {
                    var schema = reader.ReadInt32();
                    // A payload of another schema, e.g. 5, fails with the message Unsupported
                    // policy schema 5.
                    if (schema != SchemaVersion)
                    {
                        error = "Unsupported policy schema " + schema + ".";
                        return false;
                    }
                    // Object initializer assignments run in textual order, so this sequence is the
                    // read order and mirrors Serialize.
                    var result = new CombatPolicy
                    {
                        Enabled = reader.ReadBoolean(),
                        PerfectBlockWindow = reader.ReadSingle(),
                        BlockStaminaMultiplier = reader.ReadSingle(),
                        PerfectBlockStaminaMultiplier = reader.ReadSingle(),
                        BlockCancel =
                            (BlockCancelMode)reader.ReadByte(),
                        InstantBlockFacing = reader.ReadBoolean(),
                        PlayerKnockbackMultiplier = reader.ReadSingle(),
                        EnemyKnockbackMultiplier = reader.ReadSingle(),
                        BossKnockbackMultiplier = reader.ReadSingle(),
                        KnockbackSpeed = reader.ReadSingle(),
                        KnockbackDurationLimit = reader.ReadSingle(),
                        DodgeStaminaMultiplier = reader.ReadSingle(),
                        PerfectDodgeRefundMultiplier = reader.ReadSingle(),
                        MeleeStaminaMultiplier = reader.ReadSingle(),
                        BowStaminaMultiplier = reader.ReadSingle(),
                        SpearStaminaMultiplier = reader.ReadSingle(),
                        MeleeVerticalAngle = reader.ReadSingle(),
                        MeleeCharacterRadiusBonus = reader.ReadSingle(),
                        BowTrajectory =
                            (BowTrajectoryMode)reader.ReadByte(),
                        ProgressiveBowVelocityBonus = reader.ReadSingle(),
                        ProgressiveBowGravityMultiplier = reader.ReadSingle(),
                        ProgressiveBowAimElevation = reader.ReadSingle(),
                        BowVelocityMultiplier = reader.ReadSingle(),
                        BowGravityMultiplier = reader.ReadSingle(),
                        SpearVelocityMultiplier = reader.ReadSingle(),
                        SpearGravityMultiplier = reader.ReadSingle(),
                        ArrowRecoveryChance = reader.ReadSingle(),
                        CombatClearDelaySeconds = reader.ReadSingle()
                    };
                    // A payload longer than the layout, e.g. 105 bytes with a valid first 104, is
                    // rejected here; a shorter one runs out of data while reading and ends up in
                    // the catch below.
                    if (reader.BaseStream.Position
                        != reader.BaseStream.Length)
                    {
                        error = "Policy contains trailing data.";
                        return false;
                    }
                    // Structure is checked before values, so a well-formed payload can still fail
                    // on a range.
                    error = result.Validate();
                    if (error.Length != 0) return false;
                    policy = result;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "Policy could not be decoded: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when the size is acceptable, otherwise the reason.
        /// </summary>
        public static string ValidatePayload(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return "Policy payload is empty.";
            if (bytes.Length > MaximumBytes)
                return "Policy payload exceeds " + MaximumBytes + " bytes.";
            return string.Empty;
        }

        /// <summary>
        /// Checks values in declaration order and returns the first failure message, or an empty
        /// string when all pass; Enabled and InstantBlockFacing are not checked.
        /// </summary>
        public string Validate()
        {
            string error;
            if ((error = Range(PerfectBlockWindow, 0.05f, 1f,
                "PerfectBlockWindow")).Length != 0) return error;
            if ((error = Range(BlockStaminaMultiplier, 0f, 5f,
                "BlockStaminaMultiplier")).Length != 0) return error;
            if ((error = Range(PerfectBlockStaminaMultiplier, 0f, 5f,
                "PerfectBlockStaminaMultiplier")).Length != 0) return error;
            // Enum.IsDefined catches out-of-range bytes cast to the enum, which the cast itself
            // allows.
            if (!Enum.IsDefined(typeof(BlockCancelMode), BlockCancel))
                return "BlockCancel is invalid.";
            if ((error = Range(PlayerKnockbackMultiplier, 0f, 2f,
                "PlayerKnockbackMultiplier")).Length != 0) return error;
            if ((error = Range(EnemyKnockbackMultiplier, 0f, 2f,
                "EnemyKnockbackMultiplier")).Length != 0) return error;
            if ((error = Range(BossKnockbackMultiplier, 0f, 2f,
                "BossKnockbackMultiplier")).Length != 0) return error;
            if ((error = Range(KnockbackSpeed, 0f, 20f,
                "KnockbackSpeed")).Length != 0) return error;
            if ((error = Range(KnockbackDurationLimit, 0f, 1f,
                "KnockbackDurationLimit")).Length != 0) return error;
            if ((error = Range(DodgeStaminaMultiplier, 0f, 5f,
                "DodgeStaminaMultiplier")).Length != 0) return error;
            if ((error = Range(PerfectDodgeRefundMultiplier, 0f, 5f,
                "PerfectDodgeRefundMultiplier")).Length != 0) return error;
            if ((error = Range(MeleeStaminaMultiplier, 0f, 5f,
                "MeleeStaminaMultiplier")).Length != 0) return error;
            if ((error = Range(BowStaminaMultiplier, 0f, 5f,
                "BowStaminaMultiplier")).Length != 0) return error;
            if ((error = Range(SpearStaminaMultiplier, 0f, 5f,
                "SpearStaminaMultiplier")).Length != 0) return error;
            if ((error = Range(MeleeVerticalAngle, 0f, 89f,
                "MeleeVerticalAngle")).Length != 0) return error;
            if ((error = Range(MeleeCharacterRadiusBonus, 0f, 1f,
                "MeleeCharacterRadiusBonus")).Length != 0) return error;
            if (!Enum.IsDefined(typeof(BowTrajectoryMode), BowTrajectory))
                return "BowTrajectory is invalid.";
            if ((error = Range(ProgressiveBowVelocityBonus, 0f, 50f,
                "ProgressiveBowVelocityBonus")).Length != 0) return error;
            if ((error = Range(ProgressiveBowGravityMultiplier, 0f, 4f,
                "ProgressiveBowGravityMultiplier")).Length != 0) return error;
            if ((error = Range(ProgressiveBowAimElevation, -0.2f, 0.2f,
                "ProgressiveBowAimElevation")).Length != 0) return error;
            if ((error = Range(BowVelocityMultiplier, 0.25f, 4f,
                "BowVelocityMultiplier")).Length != 0) return error;
            if ((error = Range(BowGravityMultiplier, 0f, 4f,
                "BowGravityMultiplier")).Length != 0) return error;
            if ((error = Range(SpearVelocityMultiplier, 0.25f, 4f,
                "SpearVelocityMultiplier")).Length != 0) return error;
            if ((error = Range(SpearGravityMultiplier, 0f, 4f,
                "SpearGravityMultiplier")).Length != 0) return error;
            if ((error = Range(ArrowRecoveryChance, 0f, 1f,
                "ArrowRecoveryChance")).Length != 0) return error;
            return Range(CombatClearDelaySeconds, 0f, 60f,
                "CombatClearDelaySeconds");
        }

        /// <summary>
        /// Bounds are inclusive and NaN or infinity always fails: a KnockbackSpeed of 20 passes,
        /// while 20.5 returns KnockbackSpeed must be between 0 and 20.
        /// </summary>
        private static string Range(float value, float minimum,
            float maximum, string name)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value)
                && value >= minimum && value <= maximum
                ? string.Empty
                : name + " must be between " + minimum + " and "
                  + maximum + ".";
        }
    }
}
