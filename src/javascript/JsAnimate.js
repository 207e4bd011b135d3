// Selmevex Core animation player, for Acrobat's 3D JavaScript runtime. The generated script fills a WorkSteps with
// AnimationSequences of EvaluatedAnimationSteps and plays it with new AKAnimation(name, "once" or "loop", workSteps, fps):
// the sequences one after the other, each step at its time (seconds from its sequence's start) hiding and showing nodes,
// moving nodes to their placement and setting the camera.

function gnbn(name)
{
    return scene.nodes.getByName(name);
}

// A node's placement: matrices = [from, to, coordinate system, instance transform], each 16 numbers by rows
// (row vectors, millimetres), or [] for the identity.
function OFMD(node, matrices)
{
    this.node = node;
    this.matrices = matrices;
}

function akOrIdentity(m)
{
    return m.length > 0 ? m : [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
}

function akMultiply(a, b)
{
    var result = [];
    for (var i = 0; i < 16; i++)
    {
        var row = i - i % 4;
        var column = i % 4;
        result.push(a[row] * b[column] + a[row + 1] * b[column + 4] + a[row + 2] * b[column + 8] + a[row + 3] * b[column + 12]);
    }
    return result;
}

// The inverse of a rotation and translation.
function akInverse(m)
{
    var result = [m[0], m[4], m[8], 0, m[1], m[5], m[9], 0, m[2], m[6], m[10], 0, 0, 0, 0, 1];
    for (var j = 0; j < 3; j++)
    {
        result[12 + j] = -(m[12] * result[j] + m[13] * result[4 + j] + m[14] * result[8 + j]);
    }
    return result;
}

// Places the node at instance transform, then into the coordinate system, the placement and out again.
OFMD.prototype.apply = function ()
{
    var system = akOrIdentity(this.matrices[2]);
    var m = akMultiply(akMultiply(akMultiply(akOrIdentity(this.matrices[3]), akInverse(system)), akOrIdentity(this.matrices[1])), system);
    var transform = new Matrix4x4();
    var angle = Math.acos(Math.max(-1, Math.min(1, (m[0] + m[5] + m[10] - 1) / 2)));
    var axis = new Vector3(m[6] - m[9], m[8] - m[2], m[1] - m[4]);
    if (angle > 1e-9 && axis.length > 1e-12)
    {
        transform.rotateAboutVectorInPlace(angle, axis);
    }
    transform.translateInPlace(m[12], m[13], m[14]);
    this.node.transform.set(transform);
};

function NamedView(name, position, up, direction, targetDistance, windowWidth, projection)
{
    this.name = name;
    this.position = position;
    this.up = up;
    this.direction = direction;
    this.targetDistance = targetDistance;
    this.windowWidth = windowWidth;
    this.projection = projection;
}

NamedView.prototype.apply = function (camera)
{
    var target = this.position.add(this.direction.scale(this.targetDistance));
    camera.position.set(this.position.x, this.position.y, this.position.z);
    camera.targetPosition.set(target.x, target.y, target.z);
    camera.up.set(this.up.x, this.up.y, this.up.z);
    if (this.projection == "orthographic")
    {
        camera.projectionType = camera.TYPE_ORTHOGRAPHIC;
        camera.viewPlaneSize = this.windowWidth;
    }
    else
    {
        camera.projectionType = camera.TYPE_PERSPECTIVE;
    }
};

function EvaluatedAnimationStep(time, placements, nodesToHide, nodesToShow, view)
{
    this.time = time;
    this.placements = placements;
    this.nodesToHide = nodesToHide;
    this.nodesToShow = nodesToShow;
    this.view = view;
}

EvaluatedAnimationStep.prototype.apply = function ()
{
    for (var i = 0; i < this.nodesToHide.length; i++)
    {
        this.nodesToHide[i].visible = false;
    }
    for (i = 0; i < this.nodesToShow.length; i++)
    {
        this.nodesToShow[i].visible = true;
    }
    for (i = 0; i < this.placements.length; i++)
    {
        this.placements[i].apply();
    }
    this.view.apply(scene.cameras.getByIndex(0));
};

function AnimationSequence(name, id)
{
    this.name = name;
    this.id = id;
    this.steps = [];
}

AnimationSequence.prototype.getAnimationSteps = function ()
{
    return this.steps;
};

function WorkSteps()
{
    this.workSteps = [];
}

WorkSteps.prototype.getWorkSteps = function ()
{
    return this.workSteps;
};

function AKAnimation(name, mode, workSteps, fps)
{
    this.name = name;
    this.loop = mode == "loop";
    this.timeline = [];
    var start = 0;
    var sequences = workSteps.getWorkSteps();
    for (var i = 0; i < sequences.length; i++)
    {
        var steps = sequences[i].getAnimationSteps();
        for (var j = 0; j < steps.length; j++)
        {
            this.timeline.push({ time: start + steps[j].time, step: steps[j] });
        }
        start += steps.length > 0 ? steps[steps.length - 1].time : 0;
    }
    this.time = 0;
    this.next = 0;

    var self = this;
    var sinceFrame = 0;
    this.handler = new TimeEventHandler();
    this.handler.onEvent = function (event)
    {
        sinceFrame += event.deltaTime;
        if (sinceFrame >= 1 / fps)
        {
            self.advance(sinceFrame);
            sinceFrame = 0;
        }
    };
    runtime.addEventHandler(this.handler);
}

AKAnimation.prototype.advance = function (seconds)
{
    this.time += seconds;
    while (this.next < this.timeline.length && this.timeline[this.next].time <= this.time)
    {
        this.timeline[this.next++].step.apply();
    }
    if (this.next == this.timeline.length)
    {
        if (this.loop)
        {
            this.time = 0;
            this.next = 0;
        }
        else
        {
            runtime.removeEventHandler(this.handler);
        }
    }
};
