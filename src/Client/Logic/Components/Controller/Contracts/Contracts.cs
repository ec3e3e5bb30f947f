using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Controller.Contracts;

