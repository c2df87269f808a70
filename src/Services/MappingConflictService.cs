using System;
using System.Collections.Generic;
using System.Linq;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    /// <summary>
    /// One shared RackLink channel in one direction, with the clients that route it.
    /// </summary>
    internal sealed class MappingConflict
    {
        public MappingConflict(string directionKey, int rackChannel, IReadOnlyList<ClientProfile> clients)
        {
            DirectionKey = directionKey;
            RackChannel = rackChannel;
            Clients = clients;
        }

        public string DirectionKey { get; private set; }
        public int RackChannel { get; private set; }
        public IReadOnlyList<ClientProfile> Clients { get; private set; }
    }

    internal static class MappingConflictService
    {
        // One conflict for each direction and zero-based RackLink channel that two or more clients route.
        public static IReadOnlyList<MappingConflict> FindConflicts(IEnumerable<ClientProfile> clients)
        {
            List<ClientProfile> launchSet = clients.ToList();
            var conflicts = new List<MappingConflict>();
            // Input conflicts come before output ones. Every client needs a PortMap with non-null
            // arrays.
            AddConflicts(conflicts, launchSet, "mapping_conflict.input", client => client.PortMap.InputRack);
            AddConflicts(conflicts, launchSet, "mapping_conflict.output", client => client.PortMap.OutputRack);
            return conflicts;
        }

        private static void AddConflicts(
            List<MappingConflict> conflicts,
            List<ClientProfile> clients,
            string directionKey,
            Func<ClientProfile, int[]> rackChannels)
        {
            conflicts.AddRange(clients
                .SelectMany(client => rackChannels(client).Distinct().Select(channel => new { Client = client, Channel = channel }))
                .GroupBy(item => item.Channel)
                .Where(group => group.Count() > 1)
                .OrderBy(group => group.Key)
                .Select(group => new MappingConflict(directionKey, group.Key, group.Select(item => item.Client).ToList())));
        }
    }
}
