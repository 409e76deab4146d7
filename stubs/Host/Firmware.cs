// Stand-in for the host's firmware image: a platform id, a softboot with its address and the
// application blocks, handed to the loader in the order that the IFirmware callbacks imply.
using System.Collections.Generic;
using System.Linq;
using Obtanix.Firmware;

namespace Stubs
{
    public class Firmware : IFirmware
    {
        private readonly string _platformId;
        private readonly uint _softbootAddress;
        private readonly byte[] _softboot;
        private readonly KeyValuePair<uint, byte[]>[] _blocks;
        private IFirmwareLoader _loader;
        /// <summary>The next application block to write; -1 while the softboot is written.</summary>
        private int _nextBlock;

        public Firmware(string platformId, uint softbootAddress, byte[] softboot, params KeyValuePair<uint, byte[]>[] blocks)
        {
            _platformId = platformId;
            _softbootAddress = softbootAddress;
            _softboot = softboot;
            _blocks = blocks;
        }

        public bool RequiresSoftBootLoading
        {
            get { return true; }
        }

        public bool IsCompatible(string platformId)
        {
            return platformId == _platformId;
        }

        public void Load(IFirmwareLoader loader)
        {
            _loader = loader;
            _nextBlock = -1;
            loader.PrepareForLoading(_blocks.Min(b => b.Key), _blocks.Max(b => b.Key + (uint)b.Value.Length));
        }

        public void PrepareFinished()
        {
            _loader.WriteSoftBoot(_softbootAddress, _softboot, _softboot.Length);
        }

        public void WriteFinished()
        {
            if (_nextBlock < 0)
                _loader.StartSoftBoot();
            else if (_nextBlock < _blocks.Length)
                WriteNextBlock();
            else
                _loader.FinishLoad();
        }

        public void SoftbootStarted()
        {
            _nextBlock = 0;
            WriteNextBlock();
        }

        public bool AllBlocksLoaded()
        {
            return _nextBlock == _blocks.Length;
        }

        private void WriteNextBlock()
        {
            var block = _blocks[_nextBlock++];
            _loader.Write(block.Key, block.Value, block.Value.Length);
        }
    }
}
