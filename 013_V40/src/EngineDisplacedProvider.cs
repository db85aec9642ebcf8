namespace V40;

/// <summary>Redacted preview entry for a provider displaced by a native slot change.</summary>
public record EngineDisplacedProvider
{
        public string Slot { get; init; }

        public string Position { get; init; }

        public string Clsid { get; init; }

        public string BinarySha256 { get; init; }

        /// <summary>
        /// Structured identity of the claimed binary; omitted from JSON output when null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(
                Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public EngineProviderIdentity? Identity { get; init; }

        public EngineDisplacedProvider(string Slot, string Position, string Clsid, string BinarySha256)
        {
                this.Slot = Slot;
                this.Position = Position;
                this.Clsid = Clsid;
                this.BinarySha256 = BinarySha256;
        }

        public void Deconstruct(out string Slot, out string Position, out string Clsid, out string BinarySha256)
        {
                Slot = this.Slot;
                Position = this.Position;
                Clsid = this.Clsid;
                BinarySha256 = this.BinarySha256;
        }
}
