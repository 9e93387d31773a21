using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Godot;
using System.Text.Json;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Environment = System.Environment;

namespace TorvaRia.Client.UI;

[GlobalClass]
public partial class PostLoginScreen : Control
{
}
