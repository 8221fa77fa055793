/*
 * Builds Vulkan vertex input layouts on demand and caches them: each layout is a set of binding
 * strides plus attribute locations, offsets and formats. There is a fixed set of built-in vertex
 * formats, and callers can also add layouts by name. Each built-in getter calls
 * VertexBufferDescription.Create on its first call. It keeps the returned description and its
 * dispose token in a pair of fields and returns the same instance on every later call. Named
 * layouts live in a dictionary guarded by lock(this); Create returns an existing entry for a name
 * already present, and Destroy releases a single entry. Dispose releases every named entry, then
 * disposes the token of each built-in layout that was created and nulls its field. Instances come
 * only from the static Create, which also returns a token that leads to the base
 * CheckAndDispose(true).
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// From its GpuDeviceComponent base this class uses GpuDevice, which is passed to every layout it
/// creates, plus CheckIfDisposed and CheckAndDispose.
/// </summary>
public class GpuVertexBufferDescriptionsManager : GpuDeviceComponent
{
    /// <summary>
    /// Holds the named layouts created through Create, keyed with the default case-sensitive string
    /// comparison. Each value keeps the description together with its dispose token, so Destroy and
    /// Dispose can release both. Every access to it happens inside lock(this).
    /// </summary>
    private readonly Dictionary<string, ComponentWithDisposeToken<VertexBufferDescription>> _namedVertexBuffersDict;

    /// <summary>
    /// Each built-in layout uses two fields. The nullable description doubles as the "already
    /// created" flag, and the token beside it is disposed in Dispose only while that description is
    /// non-null.
    /// </summary>
    private VertexBufferDescription? _positionNormalTextureVertexBufferDescription;
    private DisposeToken _positionNormalTextureVertexBufferDescriptionToken;

    private VertexBufferDescription? _positionSkippedNormalTextureVertexBufferDescription;
    private DisposeToken _positionSkippedNormalTextureVertexBufferDescriptionToken;

    private VertexBufferDescription? _positionTextureColorVertexBufferDescription;
    private DisposeToken _positionTextureColorVertexBufferDescriptionToken;

    private VertexBufferDescription? _positionTextureVertexBufferDescription;
    private DisposeToken _positionTextureVertexBufferDescriptionToken;

    private VertexBufferDescription? _positionTexture3DVertexBufferDescription;
    private DisposeToken _positionTexture3DVertexBufferDescriptionToken;

    private VertexBufferDescription? _positionNormalTexture0Color1VertexBufferDescription;
    private DisposeToken _positionNormalTexture0Color1VertexBufferDescriptionToken;

    private VertexBufferDescription? _positionSkippedNormalTexture0Color1VertexBufferDescription;
    private DisposeToken _positionSkippedNormalTexture0Color1VertexBufferDescriptionToken;

    private VertexBufferDescription? _position0Color1VertexBufferDescription;
    private DisposeToken _position0Color1VertexBufferDescriptionToken;

    private VertexBufferDescription? _position0UIntColor1VertexBufferDescription;
    private DisposeToken _position0UIntColor1VertexBufferDescriptionToken;

    private VertexBufferDescription? _position0Size1VertexBufferDescription;
    private DisposeToken _position0Size1VertexBufferDescriptionToken;

    private VertexBufferDescription? _position0Color1Size2VertexBufferDescription;
    private DisposeToken _position0Color1Size2VertexBufferDescriptionToken;

    private VertexBufferDescription? _position0UIntColor1Size2VertexBufferDescription;
    private DisposeToken _position0UIntColor1Size2VertexBufferDescriptionToken;
    
    private VertexBufferDescription? _positionVertexBufferDescription;
    private DisposeToken _positionVertexBufferDescriptionToken;

    /// <summary>
    /// Describes one interleaved buffer whose vertices are position, normal and texture coordinate
    /// packed one after another.
    /// </summary>
    public VertexBufferDescription GetPositionNormalTextureVertexBufferDescription()
    {
        if (_positionNormalTextureVertexBufferDescription is null)
        {
            // The disposed check runs only when the layout still has to be built. After Dispose
            // the field is null again, so a later call reaches this check instead of returning a
            // released layout.
            CheckIfDisposed();

            (_positionNormalTextureVertexBufferDescription, _positionNormalTextureVertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Stride 32 is the sum of the three attributes below: 12 bytes of position
                        // at offset 0, 12 bytes of normal at offset 12, and 8 bytes of texture
                        // coordinate at offset 24, ending at byte 32.
                        Binding = 0,
                        Stride = 32,
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        // Location is the index the vertex shader declares for this input, so
                        // these numbers must match the shader that uses the layout.
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // normal
                    new()
                    {
                        Location = 1,
                        Binding = 0,
                        Offset = 12, 
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Texture
                    new()
                    {
                        Location = 2,
                        Binding = 0,
                        Offset = 24, 
                        Format = Format.R32G32Sfloat,
                    },
                }
            );
        }

        // The same instance comes back from every call until Dispose nulls the field.
        return _positionNormalTextureVertexBufferDescription;
    }

    /// <summary>
    /// Main difference to PositionNormalTexture is that this VertexBufferDescription has only one InputBinding
    /// that needs just Position data.
    /// </summary>
    /// <returns>A VertexBufferDescription instance</returns>
    public VertexBufferDescription GetPositionSkippedNormalTextureVertexBufferDescription()
    {
        // Uses the same 32-byte stride as the position-normal-texture layout but declares only the
        // position attribute. Data in that format can be read while the normal and texture bytes
        // of each vertex are stepped over.
        if (_positionSkippedNormalTextureVertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_positionSkippedNormalTextureVertexBufferDescription, _positionSkippedNormalTextureVertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // With stride 32, vertex 2 starts at byte 64; its position is read from
                        // bytes 64 to 75, and bytes 76 to 95 are never read.
                        Binding = 0,
                        Stride = 32,
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                }
            );
        }

        return _positionSkippedNormalTextureVertexBufferDescription;
    }

    /// <summary>
    /// Describes one interleaved buffer holding position, texture coordinate and RGBA float color
    /// for each vertex.
    /// </summary>
    public VertexBufferDescription GetPositionTextureColorVertexBufferDescription()
    {
        if (_positionTextureColorVertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_positionTextureColorVertexBufferDescription, _positionTextureColorVertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Stride 36 is 12 bytes of position, plus 8 bytes of texture coordinate at
                        // offset 12, plus 16 bytes of color at offset 20 (12 + 8). The color is
                        // four 32-bit floats.
                        Binding = 0,
                        Stride = 36,
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Texture
                    new()
                    {
                        Location = 1,
                        Binding = 0,
                        Offset = 12,
                        Format = Format.R32G32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 2,
                        Binding = 0,
                        Offset = 20,
                        Format = Format.R32G32B32A32Sfloat,
                    },
                }
            );
        }

        return _positionTextureColorVertexBufferDescription;
    }

    /// <summary>
    /// Describes one interleaved buffer holding a position and a two-component texture coordinate.
    /// </summary>
    public VertexBufferDescription GetPositionTextureVertexBufferDescription()
    {
        if (_positionTextureVertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_positionTextureVertexBufferDescription, _positionTextureVertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Stride 20 is 12 bytes of position plus 8 bytes of texture coordinate
                        // starting at offset 12.
                        Binding = 0,
                        Stride = 20,
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Texture
                    new()
                    {
                        Location = 1,
                        Binding = 0,
                        Offset = 12, 
                        Format = Format.R32G32Sfloat,
                    },
                }
            );
        }

        return _positionTextureVertexBufferDescription;
    }

    /// <summary>
    /// Like the position-texture layout, but the texture coordinate has three floats instead of
    /// two.
    /// </summary>
    public VertexBufferDescription GetPositionTexture3DVertexBufferDescription()
    {
        if (_positionTexture3DVertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_positionTexture3DVertexBufferDescription, _positionTexture3DVertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Stride 24 because the texture coordinate here is R32G32B32Sfloat (12
                        // bytes) at offset 12, not the 8-byte two-component form.
                        Binding = 0,
                        Stride = 24,
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Texture
                    new()
                    {
                        Location = 1,
                        Binding = 0,
                        Offset = 12, 
                        Format = Format.R32G32B32Sfloat,
                    },
                }
            );
        }

        return _positionTexture3DVertexBufferDescription;
    }

    /// <summary>
    /// Uses two vertex buffers. Binding 0 interleaves position, normal and texture with stride 32,
    /// and binding 1 is a separate buffer of RGBA float colors.
    /// </summary>
    public VertexBufferDescription GetPositionNormalTexture0Color1VertexBufferDescription()
    {
        if (_positionNormalTexture0Color1VertexBufferDescription == null)
        {
            CheckIfDisposed();

            (_positionNormalTexture0Color1VertexBufferDescription, _positionNormalTexture0Color1VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Both bindings advance once per vertex, so vertex i reads bytes i * 32 of
                        // buffer 0 and i * 16 of buffer 1. Both buffers must therefore hold at
                        // least as many entries as vertices drawn.
                        Binding = 0,
                        Stride = 32,
                        InputRate = VertexInputRate.Vertex
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = 16,
                        InputRate = VertexInputRate.Vertex
                    }
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // normal
                    new()
                    {
                        Location = 1,
                        Binding = 0,
                        Offset = 12, 
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Texture
                    new()
                    {
                        Location = 2,
                        Binding = 0,
                        Offset = 24, 
                        Format = Format.R32G32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 3,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.R32G32B32A32Sfloat,
                    },
            }
            );
        }

        return _positionNormalTexture0Color1VertexBufferDescription;
    }

    /// <summary>
    /// Has the same two bindings and strides as the position-normal-texture-plus-color layout, but
    /// declares only position at location 0 and color at location 3. The normal and texture bytes
    /// in binding 0 are stepped over, and locations 1 and 2 are left undeclared.
    /// </summary>
    public VertexBufferDescription GetPositionSkippedNormalTexture0Color1VertexBufferDescription()
    {
        if (_positionSkippedNormalTexture0Color1VertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_positionSkippedNormalTexture0Color1VertexBufferDescription, _positionSkippedNormalTexture0Color1VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Stride 32 is kept even though only the first 12 bytes of each vertex are
                        // read, so the layout matches buffers that still contain normals and
                        // texture coordinates.
                        Binding = 0,
                        Stride = 32,
                        InputRate = VertexInputRate.Vertex
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = 16,
                        InputRate = VertexInputRate.Vertex
                    }
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 3,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.R32G32B32A32Sfloat,
                    },
            }
            );
        }

        return _positionSkippedNormalTexture0Color1VertexBufferDescription;
    }


    /// <summary>
    /// Places positions and colors in two separate buffers rather than interleaving them, each read
    /// from offset 0 of its own binding.
    /// </summary>
    public VertexBufferDescription GetPosition0Color1VertexBufferDescription()
    {
        if (_position0Color1VertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_position0Color1VertexBufferDescription, _position0Color1VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Evaluates to 12: three 4-byte floats per position, with nothing else in
                        // this buffer.
                        Binding = 0,
                        Stride = (uint)(3 // Position 
                                        * 4 // size of float
                        ),
                        InputRate = VertexInputRate.Vertex
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = 16, // for RGBA color
                        InputRate = VertexInputRate.Vertex
                    }
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 1,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.R32G32B32A32Sfloat,
                    }
                }
            );
        }

        return _position0Color1VertexBufferDescription;
    }

    /// <summary>
    /// Shares the two-buffer shape of the position-plus-color layout. Only the color buffer
    /// changes, to one packed 4-byte value per vertex.
    /// </summary>
    public VertexBufferDescription Position0UIntColor1VertexBufferDescription()
    {
        // Position0UIntColor1 is similar to Position0Color1VertexBufferDescription,
        // but the color Format is different - it is specified as B8G8R8A8Unorm insteadl of R32G32B32A32Sfloat.
        // This can be used when reading existing GPU data (for example for model export).
        if (_position0UIntColor1VertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_position0UIntColor1VertexBufferDescription, _position0UIntColor1VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Binding 1 below has stride 4 because B8G8R8A8Unorm stores four 8-bit
                        // channels in 4 bytes. The shader receives each channel as a normalized
                        // float, so byte 255 reads as 1.0 and byte 0 as 0.0.
                        Binding = 0,
                        Stride = (uint)(3    // Position
                                                 * 4    // size of float
                        ),
                        InputRate = VertexInputRate.Vertex,
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = 4, // for RGBA color
                        InputRate = VertexInputRate.Vertex
                    }
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 1,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.B8G8R8A8Unorm,
                    }
                }
            );
        }

        return _position0UIntColor1VertexBufferDescription;
    }

    /// <summary>
    /// Pairs a position buffer with a second buffer holding one float size per vertex.
    /// </summary>
    public VertexBufferDescription GetPosition0Size1VertexBufferDescription()
    {
        if (_position0Size1VertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_position0Size1VertexBufferDescription, _position0Size1VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // sizeof(float) is the constant 4, so this stride is 12 and the one for
                        // binding 1 is 4. Both are constants, so they convert to uint without a
                        // cast.
                        Binding = 0,
                        Stride = sizeof(float) * 3,  // Position
                        InputRate = VertexInputRate.Vertex,
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = sizeof(float),  // Size
                        InputRate = VertexInputRate.Vertex
                    }
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        // Size is a single R32Sfloat at location 1, read from offset 0 of binding
                        // 1.
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Size
                    new()
                    {
                        Location = 1,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.R32Sfloat,
                    }
                }
            );
        }

        return _position0Size1VertexBufferDescription;
    }

    /// <summary>
    /// Uses three separate buffers, one each for position, RGBA float color and size, each with its
    /// own binding.
    /// </summary>
    public VertexBufferDescription GetPosition0Color1Size2VertexBufferDescription()
    {
        if (_position0Color1Size2VertexBufferDescription == null)
        {
            CheckIfDisposed();

            (_position0Color1Size2VertexBufferDescription, _position0Color1Size2VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Strides are 12, 16 and 4 bytes for bindings 0, 1 and 2. For vertex 10,
                        // position is read at byte 120 of the first buffer, color at byte 160 of
                        // the second and size at byte 40 of the third.
                        Binding = 0,
                        Stride = (uint)(3 // Position 
                                        * 4 // size of float
                        ),
                        InputRate = VertexInputRate.Vertex
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = 16, // for RGBA color
                        InputRate = VertexInputRate.Vertex
                    },
                    new()
                    {
                        Binding = 2,
                        Stride = sizeof(float),  // Size
                        InputRate = VertexInputRate.Vertex
                    }
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 1,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.R32G32B32A32Sfloat,
                    },
                    // Size
                    new()
                    {
                        Location = 2,
                        Binding = 2,
                        Offset = 0,
                        Format = Format.R32Sfloat,
                    }
                }
            );
        }

        return _position0Color1Size2VertexBufferDescription;
    }

    /// <summary>
    /// Same three-buffer shape as the position-color-size layout, but the color buffer holds a
    /// packed 4-byte B8G8R8A8Unorm value per vertex.
    /// </summary>
    public VertexBufferDescription Position0UIntColor1Size2VertexBufferDescription()
    {
        // Position0UIntColor1 is similar to Position0Color1Size2VertexBufferDescription,
        // but the color Format is different - it is specified as B8G8R8A8Unorm insteadl of R32G32B32A32Sfloat.
        // This can be used when reading existing GPU data (for example for model export).
        if (_position0UIntColor1Size2VertexBufferDescription == null)
        {
            CheckIfDisposed();

            (_position0UIntColor1Size2VertexBufferDescription, _position0UIntColor1Size2VertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        // Color and size both have stride 4 here: 4 one-byte channels for the
                        // color, and one 4-byte float for the size.
                        Binding = 0,
                        Stride = (uint)(3   // Position
                                        * 4 // size of float
                        ),
                        InputRate = VertexInputRate.Vertex,
                    },
                    new()
                    {
                        Binding = 1,
                        Stride = 4, // for RGBA color
                        InputRate = VertexInputRate.Vertex
                    },
                    new()
                    {
                        Binding = 2,
                        Stride = 4, // Size
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                    // Color
                    new()
                    {
                        Location = 1,
                        Binding = 1,
                        Offset = 0,
                        Format = Format.B8G8R8A8Unorm,
                    },
                    // Size
                    new()
                    {
                        Location = 2,
                        Binding = 2,
                        Offset = 0,
                        Format = Format.R32Sfloat,
                    }
                }
            );
        }

        return _position0UIntColor1Size2VertexBufferDescription;
    }
    
    /// <summary>
    /// Describes a buffer holding only positions, each three 32-bit floats at offset 0.
    /// </summary>
    public VertexBufferDescription GetPositionVertexBufferDescription()
    {
        if (_positionVertexBufferDescription is null)
        {
            CheckIfDisposed();

            (_positionVertexBufferDescription, _positionVertexBufferDescriptionToken) = VertexBufferDescription.Create(
                GpuDevice,
                new VertexInputBindingDescription[]
                {
                    new()
                    {
                        Binding = 0,
                        Stride = 12, // 3 x floats
                        InputRate = VertexInputRate.Vertex
                    },
                },
                new VertexInputAttributeDescription[]
                {
                    // Position
                    new()
                    {
                        Location = 0,
                        Binding = 0,
                        Offset = 0,
                        Format = Format.R32G32B32Sfloat,
                    },
                }
            );
        }

        return _positionVertexBufferDescription;
    }

    /// <summary>
    /// Private so that instances come only from the static Create, which pairs each new instance
    /// with its dispose token.
    /// </summary>
    private GpuVertexBufferDescriptionsManager(VulkanDevice vulkanDevice, string? name) : base(vulkanDevice, name)
    {
        _namedVertexBuffersDict = new Dictionary<string, ComponentWithDisposeToken<VertexBufferDescription>>();
    }

    /// <summary>
    /// Creates a new GpuVertexBufferDescriptionsManager instance.
    /// </summary>
    /// <param name="vulkanDevice">vulkanDevice</param>
    /// <param name="name">Optional name of the object that can be used for debugging</param>
    /// <returns>GpuVertexBufferDescriptionsManager instance</returns>
    public static (GpuVertexBufferDescriptionsManager Component, DisposeToken DisposeToken) Create(
        VulkanDevice vulkanDevice,
        string? name = null)
    {
        var component = new GpuVertexBufferDescriptionsManager(vulkanDevice, name);
        // The token captures OnCreateDisposeAction, so disposing the returned token is what starts
        // the teardown of this component.
        var disposeToken = new DisposeToken(component.OnCreateDisposeAction);
        return (component, disposeToken);
    }

    /// <summary>
    /// Runs when the token from Create is disposed and forwards to the base CheckAndDispose with
    /// true.
    /// </summary>
    private void OnCreateDisposeAction()
    {
        CheckAndDispose(true);
    }

    /// <summary>
    /// Lookup only: returns null when no layout has the given name and never creates one. Takes the
    /// same lock as Create, Destroy and Dispose.
    /// </summary>
    public VertexBufferDescription? Get(string name)
    {
        lock (this)
        {
            if (_namedVertexBuffersDict.TryGetValue(name, out var existingComponent))
            {
                return existingComponent.Component;
            }

            return null;
        }
    }

    /// <summary>
    /// Get-or-create by name. If the name already exists, the existing description is returned, and
    /// the given binding and attribute arrays are ignored even when they differ. For example, a
    /// second call with the name "lines" but another stride still returns the first "lines" layout.
    /// </summary>
    public VertexBufferDescription Create(
        string name,
        VertexInputBindingDescription[] vertexInputBindingDescription,
        VertexInputAttributeDescription[] vertexInputAttributeDescription)
    {
        lock (this)
        {
            if (!_namedVertexBuffersDict.TryGetValue(name, out var existingComponent))
            {
                // The name is also given to the new VertexBufferDescription. Because creation
                // happens inside the lock, two threads asking for the same new name cannot both
                // create one.
                var (newVertexBufferDescription, bufferDescriptionToken) = VertexBufferDescription.Create(GpuDevice,
                    vertexInputBindingDescription,
                    vertexInputAttributeDescription,
                    name);

                existingComponent = new ComponentWithDisposeToken<VertexBufferDescription>(newVertexBufferDescription, bufferDescriptionToken);

                // The entry is added only after creation returns. If
                // VertexBufferDescription.Create throws, the dictionary is left unchanged and the
                // exception leaves the lock.
                _namedVertexBuffersDict.Add(name, existingComponent);
            }

            return existingComponent.Component;
        }
    }

    /// <summary>
    /// Does nothing when the name is unknown. Otherwise it disposes the stored entry and removes
    /// it, so a later Create with that name builds a fresh layout.
    /// </summary>
    public void Destroy(string name)
    {
        lock (this)
        {
            if (_namedVertexBuffersDict.TryGetValue(name, out var existingComponent))
            {
                existingComponent.Dispose();
                _namedVertexBuffersDict.Remove(name);
            }
        }
    }

    /// <summary>
    /// Named layouts are released under the lock, and the dictionary is cleared so it holds no
    /// released entries. The built-in layouts follow outside the lock, each one only if its getter
    /// was ever called.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        lock (this)
        {
            foreach (var existingComponent in _namedVertexBuffersDict.Values)
                existingComponent.Dispose();

            _namedVertexBuffersDict.Clear();
        }

        // Each built-in follows the same pattern: dispose the token, then null the field, so a
        // later getter call rebuilds through the CheckIfDisposed path instead of returning the
        // released object.
        if (_positionVertexBufferDescription is not null)
        {
            _positionVertexBufferDescriptionToken.Dispose();
            _positionVertexBufferDescription = null;
        }

        if (_position0Color1VertexBufferDescription is not null)
        {
            _position0Color1VertexBufferDescriptionToken.Dispose();
            _position0Color1VertexBufferDescription = null;
        }

        if (_position0UIntColor1VertexBufferDescription is not null)
        {
            _position0UIntColor1VertexBufferDescriptionToken.Dispose();
            _position0UIntColor1VertexBufferDescription = null;
        }

        if (_position0Size1VertexBufferDescription is not null)
        {
            _position0Size1VertexBufferDescriptionToken.Dispose();
            _position0Size1VertexBufferDescription = null;
        }

        if (_position0Color1Size2VertexBufferDescription is not null)
        {
            _position0Color1Size2VertexBufferDescriptionToken.Dispose();
            _position0Color1Size2VertexBufferDescription = null;
        }

        if (_position0UIntColor1Size2VertexBufferDescription is not null)
        {
            _position0UIntColor1Size2VertexBufferDescriptionToken.Dispose();
            _position0UIntColor1Size2VertexBufferDescription = null;
        }

        if (_positionNormalTexture0Color1VertexBufferDescription is not null)
        {
            _positionNormalTexture0Color1VertexBufferDescriptionToken.Dispose();
            _positionNormalTexture0Color1VertexBufferDescription = null;
        }
        
        if (_positionNormalTextureVertexBufferDescription is not null)
        {
            _positionNormalTextureVertexBufferDescriptionToken.Dispose();
            _positionNormalTextureVertexBufferDescription = null;
        }

        if (_positionTextureColorVertexBufferDescription is not null)
        {
            _positionTextureColorVertexBufferDescriptionToken.Dispose();
            _positionTextureColorVertexBufferDescription = null;
        }

        if (_positionTextureVertexBufferDescription is not null)
        {
            _positionTextureVertexBufferDescriptionToken.Dispose();
            _positionTextureVertexBufferDescription = null;
        }

        if (_positionTexture3DVertexBufferDescription is not null)
        {
            _positionTexture3DVertexBufferDescriptionToken.Dispose();
            _positionTexture3DVertexBufferDescription = null;
        }

        if (_positionSkippedNormalTextureVertexBufferDescription is not null)
        {
            _positionSkippedNormalTextureVertexBufferDescriptionToken.Dispose();
            _positionSkippedNormalTextureVertexBufferDescription = null;
        }

        if (_positionSkippedNormalTexture0Color1VertexBufferDescription is not null)
        {
            _positionSkippedNormalTexture0Color1VertexBufferDescriptionToken.Dispose();
            _positionSkippedNormalTexture0Color1VertexBufferDescription = null;
        }
    }
}
