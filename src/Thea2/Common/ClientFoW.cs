/*
 * Tracks which map tiles have been discovered as a bitmap, one bit per tile and eight tiles per
 * byte, and sends it to players. InitializeOnServer sizes the map, and MarkPositionsAsDiscovered
 * sets bits and raises dirty whenever a new bit appears. SendIfDirty then broadcasts a copy. For
 * transfer, StripForDelta encodes changed bytes as packed index/value ints in changeData, or falls
 * back to a full replace. RepairFromDelta rebuilds the full bitmap from the previous one.
 */
namespace Thea2.Common
{
    using PrinoVio;
    using UnityEngine;
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    [ProtoContract]
    public class ClientFoW : NetTypeAtomic
    {
        [ProtoMember(1)]
        public int worldDataX;
        [ProtoMember(2)]
        public int worldDataY;
        [ProtoMember(3)]
        public int flipX;
        [ProtoMember(4)]
        public int flipY;
        [ProtoMember(5)]
        public byte[] data;
        [ProtoMember(6)]
        public int[] changeData;
        /// <summary>
        /// Bytes per row, cached by GetCompressedWidth; zero means not yet computed. It is not a
        /// proto member, so a deserialized copy computes it again.
        /// </summary>
        private int compressedWidthX;
        public bool dirty;
        private GameObject effectRoot;

        public ClientFoW()
        {
        }

        /// <summary>
        /// worldDataX must be set before the first call, since that call caches worldDataX / 8.
        /// </summary>
        public int GetCompressedWidth()
        {
            if (this.compressedWidthX == 0)
            {
                this.compressedWidthX = this.worldDataX / 8;
            }
            return this.compressedWidthX;
        }

        public int GetCompressedHeight()
        {
            return this.worldDataY;
        }

        /// <summary>
        /// Rounds the playable width up to a multiple of 8 so each row fills whole bytes, and the
        /// height up to a multiple of 4. Example: a 50 × 30 area becomes 56 × 32, giving 7 bytes
        /// per row and a 224-byte bitmap.
        /// </summary>
        public void InitializeOnServer()
        {
            this.worldDataX = World.GetInstance().playableArea.max.x - World.GetInstance().playableArea.min.x;
            this.worldDataY = World.GetInstance().playableArea.max.y - World.GetInstance().playableArea.min.y;
            this.flipX = World.GetInstance().playableArea.max.x;
            this.flipY = World.GetInstance().playableArea.max.y;
            int restX = this.worldDataX % 8;
            if (restX > 0)
            {
                this.worldDataX += 8 - restX;
            }
            int restY = this.worldDataY % 4;
            if (restY > 0)
            {
                this.worldDataY += 4 - restY;
            }
            this.data = new byte[this.GetCompressedWidth() * this.GetCompressedHeight()];
            this.dirty = true;
        }

        public bool MarkPositionsAsDiscovered(IEnumerable<Vector3i> pos)
        {
            bool newlyDiscovered = false;
            foreach (Vector3i position in pos)
            {
                // The call comes before || so that every position is marked, even after an earlier
                // one has already reported a new discovery.
                newlyDiscovered = this.MarkPositionsAsDiscovered(position) || newlyDiscovered;
            }
            return newlyDiscovered;
        }

        /// <summary>
        /// Wraps coordinates into the map: x becomes (pos.x + worldDataX) % worldDataX, so with
        /// width 56, -3 maps to 53 and 60 maps to 4. Values below -worldDataX are logged and
        /// rejected. Returns true only when the tile was not yet discovered.
        /// </summary>
        public bool MarkPositionsAsDiscovered(Vector3i pos)
        {
            int x = pos.x + this.worldDataX;
            if (x < 0)
            {
                Debug.LogError("[ERROR]Discovered position " + pos + " out of world area! " + this.worldDataX + "/" + this.worldDataY);
                return false;
            }
            x %= this.worldDataX;
            int y = pos.y + this.worldDataY;
            if (y < 0)
            {
                Debug.LogError("[ERROR]Discovered position " + pos + " out of world area! " + this.worldDataX + "/" + this.worldDataY);
                return false;
            }
            y %= this.worldDataY;
            if (this.MarkValueAt(x, y))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tile x sits in byte x/8 of row y, at bit x%8. Example with 7 bytes per row: x 13, y 2
        /// gives byte 1 + 14 = 15, bit 5. Returns false without touching dirty when the bit is
        /// already set.
        /// </summary>
        public bool MarkValueAt(int x, int y)
        {
            int byteColumn = x / 8;
            int bit = x % 8;
            int byteIndex = byteColumn + (y * this.GetCompressedWidth());
            bool discovered = ((this.data[byteIndex] >> bit) & 1) == 1;
            if (discovered)
            {
                return false;
            }
            this.data[byteIndex] = (byte) (this.data[byteIndex] | (1 << bit));
            this.dirty = true;
            return true;
        }

        public bool GetValueAt(int x, int y)
        {
            int byteColumn = x / 8;
            int bit = x % 8;
            int byteIndex = byteColumn + (y * this.GetCompressedWidth());
            return (((this.data[byteIndex] >> bit) & 1) == 1);
        }

        /// <summary>
        /// Uses the same wrap as MarkPositionsAsDiscovered but without its range check.
        /// </summary>
        public bool GetValueAt(Vector3i pos)
        {
            return this.GetValueAt((pos.x + this.worldDataX) % this.worldDataX, (pos.y + this.worldDataY) % this.worldDataY);
        }

        /// <summary>
        /// A change entry packs a byte index in the upper bits and the new byte in the low 8. For
        /// example, index 15 with value 32 packs to 15 × 256 + 32 = 3872.
        /// </summary>
        public int GetChangeDataIndex(int value)
        {
            return (value >> 8);
        }

        public byte GetChangeDataValue(int value)
        {
            return (byte) (value & 0xff);
        }

        public int SetChangeData(int index, byte value)
        {
            return ((index << 8) | value);
        }

        /// <summary>
        /// Builds a delta against prev, the previous state. Changed bytes go into changeData as
        /// packed entries, capped at data.Length / 32 entries. Past that cap, or when the array
        /// sizes differ, the full bitmap is sent as Replace. Example: a 224-byte map allows 7
        /// changes, and an eighth switches to Replace. With no change at all, it still returns this
        /// in Add mode with an empty changeData.
        /// </summary>
        public override T StripForDelta<T>(T prev)
        {
            ClientFoW fow = prev as ClientFoW;
            base.Mode = NetType.Change.None;
            if (this.data == null && fow.data == null)
            {
                return default(T);
            }
            if (this.data == null || fow.data == null || this.data.Length != fow.data.Length)
            {
                base.Mode = NetType.Change.Replace;
                return (this as T);
            }
            int maxChanges = this.data.Length >> 5;
            List<int> list = new List<int>();
            for (int i = 0; i < this.data.Length; i++)
            {
                if (this.data[i] != fow.data[i])
                {
                    list.Add(this.SetChangeData(i, this.data[i]));
                }
                // The scan stops as soon as the cap is exceeded, since a Replace will be sent
                // anyway.
                if (list.Count > maxChanges)
                {
                    break;
                }
            }
            if (list.Count > maxChanges)
            {
                base.Mode = NetType.Change.Replace;
                return (this as T);
            }
            base.Mode = NetType.Change.Add;
            this.changeData = list.ToArray();
            return (this as T);
        }

        /// <summary>
        /// Rebuilds the bitmap from prev. None mode copies prev's bytes. Add mode with changes
        /// copies them and writes each packed change over its byte. Replace, or Add with no
        /// changes, keeps this instance's own data. A null prev leaves everything untouched.
        /// </summary>
        public override void RepairFromDelta<T>(T prev)
        {
            ClientFoW fow = prev as ClientFoW;
            if (fow != null)
            {
                if (base.Mode == NetType.Change.None)
                {
                    this.data = new byte[fow.data.Length];
                    Array.Copy(fow.data, this.data, fow.data.Length);
                    return;
                }
                else if (((base.Mode == NetType.Change.Add) && (this.changeData != null)) && (this.changeData.Length > 0))
                {
                    this.data = new byte[fow.data.Length];
                    Array.Copy(fow.data, this.data, fow.data.Length);
                    foreach (int change in this.changeData)
                    {
                        int changeDataIndex = this.GetChangeDataIndex(change);
                        byte changeDataValue = this.GetChangeDataValue(change);
                        this.data[changeDataIndex] = changeDataValue;
                    }
                }
                this.changeData = null;
                base.Mode = NetType.Change.None;
            }
        }

        public override bool IsValid()
        {
            return !this.IsNullOrEmpty();
        }

        public override void Factory()
        {
        }

        /// <summary>
        /// Two maps are equal only with the same dimensions and identical bytes; two null data
        /// arrays also count as equal.
        /// </summary>
        public override bool ValueEqual<T>(T type)
        {
            ClientFoW fow = type as ClientFoW;
            if (fow == null)
            {
                return false;
            }
            if ((this.worldDataX != fow.worldDataX) || (this.worldDataY != fow.worldDataY))
            {
                return false;
            }
            if (this.data == fow.data && this.data == null)
            {
                return true;
            }
            if (this.data == null || fow.data == null)
            {
                return false;
            }
            if (this.data.Length != fow.data.Length)
            {
                return false;
            }
            for (int i = 0; i < this.data.Length; i++)
            {
                if (this.data[i] != fow.data[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool IsNullOrEmpty()
        {
            return ((((this.worldDataX == 0) || (this.worldDataY == 0)) || (this.data == null)) || (this.data.Length == 0));
        }

        public void SendIfDirty()
        {
            // Clearing dirty before sending means only marks made after this call trigger another
            // send.
            if (this.dirty)
            {
                this.dirty = false;
                PhotonManager.SendToAllPlayers(new NOVisibilityArea
                {
                    ClientFoW = this.Clone2<ClientFoW>()
                });
            }
        }

        /// <summary>
        /// Protobuf DeepClone copies only proto members, so dirty, the cached width and effectRoot
        /// are not carried over.
        /// </summary>
        public override NetType Clone()
        {
            return ProtoBuf.Serializer.DeepClone(this);
        }
    }
}
